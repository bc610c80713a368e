/*
 * Lets a form field take its value from the keyword list of one column in a category or case
 * definition. SettingDefinitions declares the five settings and hooks OnBrowseSetting, which fills
 * the Category, Case Definition No and Category Field settings at design time by asking the
 * connector's client for a selection. At run time GetFieldValues and ShowBrowseDialog both go
 * through BrowseKeywords. BrowseKeywords loads the settings, creates a client, resolves a category
 * client, and either returns every keyword for a drop-down or lets the user pick one in a list
 * dialog. Each call builds its own Settings and client; only the connector is kept between calls.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using PriraTor.Connectors.Therefore.Common;
using PriraTor.Connectors.Therefore.Library;
using PriraTor.Connectors.Therefore.Library.Models;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Therefore.Client.Actions
{
    [ActionDescriptor("BrowseKeywords", "Browse Keywords", Description = "Browse Keywords.")]
    internal class KfiBrowseKeywordsProvider : IKfiBrowse
    {
        #region Connector methods

        /// <summary>
        /// Typed view of the field's settings: the constants are the keys each setting is stored
        /// under, and Load copies their current values into the properties, so Load must see
        /// settings created by SettingDefinitions.
        /// </summary>
        private class Settings
        {
            public const string FormPositionParamId = "FormPosition";
            public const string CategoryParamId = "Category";
            public const string CaseDefinitionNoParamId = "CaseDefintionNo";
            public const string CategoryFieldParamId = "CategoryField";
            public const string DisplayAsListParamId = "DisplayAsList";

            public ISetting FormPosition { get; set; }
            public string Category { get; set; }
            public int? CaseDefinitionNo { get; set; }
            public string CategoryField { get; set; }
            public bool DisplayAsList { get; set; }

            /// <summary>
            /// Text settings are read through Value and the check box through Checked; Category
            /// keeps whatever string was stored, including the reference form written by
            /// OnBrowseSetting.
            /// </summary>
            public void Load(ISettings action_settings)
            {
                FormPosition = action_settings[FormPositionParamId];
                Category = action_settings[CategoryParamId].Value;

                int case_definition_no;
                // A blank or non-numeric value leaves CaseDefinitionNo null, which callers treat as
                // "no case definition chosen".
                if (!int.TryParse(action_settings[CaseDefinitionNoParamId].Value, out case_definition_no))
                {
                    CaseDefinitionNo = null;
                }
                else
                {
                    CaseDefinitionNo = case_definition_no;
                }

                CategoryField = action_settings[CategoryFieldParamId].Value;
                DisplayAsList = action_settings[DisplayAsListParamId].Checked;
            }

            /// <summary>
            /// Always returns true; the browse settings only get values through OnBrowseSetting,
            /// which handles the browse event for the three browse ids.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
            {
                kfi_field_settings.AddTextSetting(FormPositionParamId, "Form Position", "");
                kfi_field_settings.AddBrowseSetting(CategoryParamId, CategoryParamId, "Select the category of the field to retrieve keywords from");
                kfi_field_settings.AddBrowseSetting(CaseDefinitionNoParamId, "Case Definition No", "Select the case definition of the field to retrieve keywords from");
                kfi_field_settings.AddBrowseSetting(CategoryFieldParamId, "Category Field", "Select the category field (column name) to retrieve keywords from");
                // Unchecked by default, so a new field is a text field filled through the
                // choose-from-list dialog, not a drop-down.
                kfi_field_settings.AddCheckBoxSetting(DisplayAsListParamId, "Display As List", "Check this option to display keywords in a drop down list, or leave unchecked to display in search form (default)", "true", "false", false);

                // FormPosition is still defined so Load can read it, but the user never sees or
                // edits it.
                kfi_field_settings[FormPositionParamId].Visible = false;

                return true;
            }
        }

        /// <summary>
        /// Supplies a fresh client for each browse or value request; no client is cached on this
        /// instance.
        /// </summary>
        internal readonly Connector _connector;

        public KfiBrowseKeywordsProvider(Connector connector)
        {
            this._connector = connector;
        }

        #region IKfiBrowse

        public virtual bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // Routes the browse buttons of these settings to OnBrowseSetting, which fills
            // Category, Case Definition No and Category Field.
            kfi_field_settings.SettingBrowsing += OnBrowseSetting;
            return Settings.SettingDefinitions(context, kfi_field_settings);
        }

        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            // Keywords are plain names with no separate key, so hidden_values is never filled by
            // this provider.
            returns_hidden_data = false;
            return ActionResult.Success;
        }

        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            return this.BrowseKeywords(context, connection_settings, kfi_field_settings, display_values, hidden_values);
        }

        /// <summary>
        /// Only DisplayAsList matters here; it must agree with the branch BrowseKeywords takes,
        /// Droplist pairing with the full-list fill and Text with the single pick.
        /// </summary>
        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            var settings = new Settings();
            settings.Load(kfi_field_settings);

            field_type = settings.DisplayAsList ? KfiFieldTypes.Droplist : KfiFieldTypes.Text;

            return ActionResult.Success;
        }

        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            return this.BrowseKeywords(context, connection_settings, kfi_field_settings, display_values, hidden_values);
        }

        /// <summary>
        /// Both run-time entry points share this method, so a drop-down and a browse button give
        /// the same keyword set; every exception becomes a logged Failed result.
        /// </summary>
        private ActionResult BrowseKeywords(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                var settings = new Settings();
                settings.Load(kfi_field_settings);
                IThereforeClient therefore_client;

                // A failed connection returns Failed without a user message from this method.
                if (!this._connector.CreateClient(context, connection_settings, out therefore_client))
                {
                    return ActionResult.Failed;
                }

                ICategoryClient category_client = null;

                // Category takes precedence over case definition. When both are set,
                // CaseDefinitionNo is ignored.
                if (!string.IsNullOrEmpty(settings.Category))
                {
                    var category = settings.Category;

                    // A category chosen through OnBrowseSetting is stored as a reference holding
                    // name and storage number; Split keeps only the name and the storage number is
                    // discarded. A plain name skips this and is passed on unchanged.
                    if (ObjectReferenceUtil.IsReference(category))
                    {
                        int storage_no;
                        ObjectReferenceUtil.Split(settings.Category, out category, out storage_no);
                    }

                    var category_result = therefore_client.GetCategory(category);

                    if (!category_result.Success)
                    {
                        context.LogUserErrorMessage(category_result.ErrorMessage);
                        return ActionResult.Failed;
                    }

                    category_client = category_result.Value;
                }
                else if (settings.CaseDefinitionNo != null)
                {
                    // A case definition also yields an ICategoryClient, so the field and keyword
                    // lookup below works the same for either source.
                    var case_definition_result = therefore_client.GetCaseDefinition(settings.CaseDefinitionNo.Value);

                    if (!case_definition_result.Success)
                    {
                        context.LogUserErrorMessage(case_definition_result.ErrorMessage);
                        return ActionResult.Failed;
                    }

                    category_client = case_definition_result.Value;
                }
                else
                {
                    context.LogDebugMessage(LogLevel.Warning, "Category or Case Definition No is required");
                    context.LogUserErrorMessage("Category or Case Definition No is required");
                    return ActionResult.Failed;
                }

                if (!string.IsNullOrEmpty(settings.CategoryField))
                {
                    // Only keyword names are kept, in the order GetKeywords gives them; if the
                    // column lookup throws, the catch below logs it and returns Failed.
                    var keywords = category_client.GetFieldByColumnName(settings.CategoryField).GetKeywords().Select(i => i.Name).ToArray();

                    if (settings.DisplayAsList)
                    {
                        context.LogDebugMessage(LogLevel.Debug, "Displaying keywords as list");
                        // List mode replaces whatever was passed in: with keywords Red and Green
                        // the list becomes exactly Red, Green, and the method ends with Success.
                        display_values.Clear();
                        display_values.AddRange(keywords);
                    }
                    else
                    {
                        string display_value_to_select = null;

                        // The current value is preselected only if it is still a keyword: a
                        // current Green with keywords Red, Green preselects Green, while Grey
                        // gives no preselection.
                        if (display_values.Any())
                        {
                            display_value_to_select = keywords.Contains(display_values[0]) ? display_values[0] : null;
                        }

                        string selected_keyword;

                        // Any result other than Success from the dialog becomes Cancel and leaves
                        // display_values untouched; on success it holds just the chosen keyword.
                        if (context.FormTools.ShowChooseFromListForm("Select a keyword", "Select a keyword", keywords, display_value_to_select, out selected_keyword, null, context.OwnerWindow) == ActionResult.Success)
                        {
                            display_values.Clear();
                            display_values.Add(selected_keyword);
                            return ActionResult.Success;
                        }
                        else
                        {
                            return ActionResult.Cancel;
                        }
                    }

                    return ActionResult.Success;
                }
                else
                {
                    // No return here; the method falls through to the Failed result after the if.
                    context.LogDebugMessage(LogLevel.Warning, "Category field name is required");
                    context.LogUserErrorMessage("Category field name is required");
                }

                return ActionResult.Failed;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
                return ActionResult.Failed;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Design-time handler: every path that does not set NewValue and return ends at e.Cancel =
        /// true, including errors, an unknown setting id and a closed dialog.
        /// </summary>
        internal virtual void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                e.Context.LogDebugMessage(LogLevel.Debug, "Browsing parameter '{0}'", e.CurrentSetting.Id);
                IThereforeClient therefore_client;

                if (!this._connector.CreateClient(e.Context, e.ConnectionSettings, out therefore_client))
                {
                    e.Cancel = true;
                    return;
                }

                var settings = new Settings();
                // Loads from the action settings being edited, so browsing Category Field sees the
                // Category or Case Definition No already entered on the same form.
                settings.Load(e.ActionSettings);
                string[] field_names;

                switch (e.CurrentSetting.Id)
                {
                    case Settings.CategoryParamId:
                        var category_client_result = therefore_client.SelectCategory();

                        if (!category_client_result.Success)
                        {
                            // A cancelled selection is not an error, so only real failures reach
                            // the user's log; both cases cancel the edit.
                            if (!category_client_result.Cancelled)
                            {
                                e.Context.LogUserErrorMessage(category_client_result.ErrorMessage);
                            }

                            e.Cancel = true;
                            return;
                        }

                        string selected_object_name;
                        int selected_object_storage;
                        (selected_object_name, selected_object_storage) = category_client_result.Value;
                        // Stores name and storage together so BrowseKeywords and the Category
                        // Field browse can later recognise and split it.
                        var returned_value = ObjectReferenceUtil.Create(selected_object_name, selected_object_storage);
                        e.NewValue = returned_value;
                        e.Context.LogDebugMessage(LogLevel.Debug, "Item returned = " + returned_value);
                        return;

                    case Settings.CaseDefinitionNoParamId:
                        var case_definition_result = therefore_client.SelectCaseDefinition();

                        if (!case_definition_result.Success)
                        {
                            if (!case_definition_result.Cancelled)
                            {
                                e.Context.LogUserErrorMessage(case_definition_result.ErrorMessage);
                            }

                            e.Cancel = true;
                            return;
                        }

                        var case_definition_no = case_definition_result.Value;
                        // Written as text because Load reads it back with int.TryParse; a value
                        // that failed to parse would count as no case definition.
                        e.NewValue = case_definition_no.ToString();
                        e.Context.LogDebugMessage(LogLevel.Debug, $"Item returned = {case_definition_no}");
                        return;

                    case Settings.CategoryFieldParamId:
                        ICategoryClient category_client = null;

                        // Same category-over-case-definition order as BrowseKeywords, so the
                        // fields offered here come from the same source the keywords will be read
                        // from.
                        if (!string.IsNullOrEmpty(settings.Category))
                        {
                            var category = settings.Category;

                            if (ObjectReferenceUtil.IsReference(category))
                            {
                                int storage_no;
                                ObjectReferenceUtil.Split(settings.Category, out category, out storage_no);
                            }

                            var category_result = therefore_client.GetCategory(category);

                            if (!category_result.Success)
                            {
                                e.Context.LogUserErrorMessage(category_result.ErrorMessage);
                                e.Cancel = true;
                                return;
                            }

                            category_client = category_result.Value;
                        }
                        else if (settings.CaseDefinitionNo != null)
                        {
                            var case_definition_result1 = therefore_client.GetCaseDefinition(settings.CaseDefinitionNo.Value);

                            if (!case_definition_result1.Success)
                            {
                                e.Context.LogUserErrorMessage(case_definition_result1.ErrorMessage);
                                e.Cancel = true;
                                return;
                            }

                            category_client = case_definition_result1.Value;
                        }
                        else
                        {
                            // Unlike BrowseKeywords there is no return: category_client stays
                            // null, the dialog is skipped, and the switch breaks into the final
                            // cancel.
                            e.Context.LogDebugMessage(LogLevel.Warning, "Category or Case Definition No is required");
                            e.Context.LogUserErrorMessage("Category or Case Definition No is required");
                        }

                        if (category_client != null)
                        {
                            var fields = category_client.GetFields();

                            // Fields without a column name are dropped because the column name is
                            // what gets stored; captions and column names stay in parallel arrays
                            // with the same index.
                            fields = fields.Where(field => !string.IsNullOrEmpty(field.ColumnName)).ToList();
                            var field_display_text = fields.ConvertAll(field => field.Caption).ToArray();
                            field_names = fields.ConvertAll(field => field.ColumnName).ToArray();

                            // Preselects every field whose column name contains the current value
                            // as a substring: NAME matches both NAME and FIRSTNAME, and an empty
                            // current value matches every index. The query is lazy and runs when
                            // the dialog reads it.
                            var default_item = Enumerable.Range(0, field_names.Length).Where(x => field_names[x].Contains(e.CurrentSetting.Value));
                            IEnumerable<int> selected_index;

                            if (e.Context.FormTools.ShowChooseFromListForm("Choose Category field", "Category field", field_display_text, default_item, false, out selected_index, null, e.Context.OwnerWindow) == ActionResult.Success)
                            {
                                // The first selected index maps back to the column name, not the
                                // caption shown; closing the dialog without success falls through
                                // to the break and the cancel below.
                                var field_name = field_names[selected_index.First()];
                                e.NewValue = field_name;
                                e.Context.LogDebugMessage(LogLevel.Debug, "Item returned = " + field_name);
                                return;
                            }
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage("OnBrowseSetting Ex: " + ex.Message);
            }

            // Reached after the break, after a caught exception, or when no category client could
            // be resolved.
            e.Cancel = true;
        }
        #endregion

        #endregion
    }
}
