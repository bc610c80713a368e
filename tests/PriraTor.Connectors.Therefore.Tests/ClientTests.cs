/*
 * Runs the connector's client actions (browse, import, output and upload) against the document
 * store, with the answers to their dialogs set up by Answer before each call. Each test checks the
 * action's result and then reads the store to confirm what was archived, versioned or returned as
 * a reference. The store starts with document 1, so the next document archived gets number 2.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core.DataTypes;
using Xunit;

namespace PriraTor.Connectors.Therefore.Tests
{
    public class ClientTests : TestHost
    {
        [Fact]
        public void WrongPasswordIsRefused()
        {
            // The server's login check throws "Login failed for user ...". The test expects the
            // action to turn that into Failed and exactly one user error, not an exception.
            ConnectionSettings["Password"].Value = "wrong";
            var action = ClientAction<IKfiBrowse>("BrowseDocuments", out var settings);

            Assert.Equal(ActionResult.Failed, action.ShowBrowseDialog(Context, ConnectionSettings, settings, new List<string>(), new List<string>()));
            Assert.Contains("Login failed for user 'clerk'", Context.UserErrorMessages.Single());
        }

        [Fact]
        public void MissingClientApiIsReported()
        {
            // Removing the client API's registry key makes the action report the missing client.
            // The finally block creates the key again, empty, so tests that run afterwards still
            // find it.
            Registry.ClassesRoot.DeleteSubKeyTree(API_KEY);
            try
            {
                var action = ClientAction<IKfiBrowse>("BrowseDocuments", out var settings);

                Assert.Equal(ActionResult.Failed, action.ShowBrowseDialog(Context, ConnectionSettings, settings, new List<string>(), new List<string>()));
                Assert.Contains("ensure Therefore client is installed", Context.UserErrorMessages.Single());
            }
            finally
            {
                Registry.ClassesRoot.CreateSubKey(API_KEY).Close();
            }
        }

        [Fact]
        public void ImportDocumentDownloadsThePickedDocument()
        {
            var action = ClientAction<IJobImportDocument>("ImportDocument", out var settings);
            var references = new DocumentReferenceCollection();
            // The document list shows "number: title", so "1:" picks document 1. The file is
            // expected under the stream's own name in the work folder, and the DOCID reference
            // carries the document number.
            Answer(Pick("1:"));

            Assert.Equal(ActionResult.Success, action.ImportDocument(Context, ConnectionSettings, settings, new string[0], new string[0], WorkFolder, out var path, references));
            Assert.Equal(Path.Combine(WorkFolder, "invoice-1001.txt"), path);
            Assert.StartsWith("Invoice INV-1001", File.ReadAllText(path));
            Assert.Equal("1", references.Single(reference => reference.Id == "DOCID").Value);
        }

        [Fact]
        public void OutputDocumentFilesThroughTheFormAndTheIndexForm()
        {
            var action = ClientAction<IJobOutputDocument>("OutputDocument", out var settings);
            var references = new DocumentReferenceCollection();
            // The first answer picks the category. The second fills the index form, whose text
            // boxes are named after their column fields, and presses OK.
            Answer(Pick("Invoices"), form =>
            {
                Find<TextBox>(form).Single(box => box.Name == "InvoiceNo").Text = "INV-3003";
                Ok(form);
            });

            Assert.Equal(ActionResult.Success, action.OutputDocument(Context, ConnectionSettings, settings, WorkFile("scan.txt", "scanned"), references, null));
            // Archive numbers a new document one above the highest existing number, so with
            // document 1 in the store the reference is "2". The picked category is also expected
            // to be kept as the DefaultCategory setting.
            Assert.Equal("2", references.Single().Value);
            Assert.Equal(new[] { "INV-3003" }, Values(Store().Documents.Single(document => document.No == 2), "InvoiceNo"));
            Assert.Equal("Invoices", settings["DefaultCategory"].Value);
        }

        [Fact]
        public void OutputDocumentAddsAVersionToThePreviousDocument()
        {
            var action = ClientAction<IJobOutputDocument>("OutputDocument", out var settings);
            // With a previous document reference of 1, the form's single check box asks for a new
            // version. The test expects the store to still hold one document, now at version 2
            // after check-in.
            Context.PreviousDocumentReferences.Add(new DocumentReference { InternalValue = "1" });
            Answer(form =>
            {
                Find<CheckBox>(form).Single().Checked = true;
                Ok(form);
            });

            Assert.Equal(ActionResult.Success, action.OutputDocument(Context, ConnectionSettings, settings, WorkFile("rescan.txt", "rescanned"), new DocumentReferenceCollection(), null));
            Assert.Equal(2, Store().Documents.Single().Version);
        }

        [Fact]
        public void BrowseCategoriesReturnsThePickedCategoryAsAReference()
        {
            var action = ClientAction<IKfiBrowse>("BrowseCategories", out var settings);
            var values = new List<string>();
            Answer(Pick("Contracts"));

            Assert.Equal(ActionResult.Success, action.ShowBrowseDialog(Context, ConnectionSettings, settings, values, new List<string>()));
            // A browsed object comes back as "name -obj$ID number", so "Contracts -obj$ID 2" means
            // category number 2.
            Assert.Equal(new[] { "Contracts -obj$ID 2" }, values);
        }

        [Fact]
        public void BrowseDocumentsReturnsThePickedDocumentId()
        {
            var action = ClientAction<IKfiBrowse>("BrowseDocuments", out var settings);
            var values = new List<string>();
            Answer(Pick("1:"));

            Assert.Equal(ActionResult.Success, action.ShowBrowseDialog(Context, ConnectionSettings, settings, values, new List<string>()));
            Assert.Equal(new[] { "1" }, values);
        }

        [Fact]
        public void BrowseKeywordsListsTheFieldsKeywordsAndItsCategoryPickerSetsTheReference()
        {
            var action = ClientAction<IKfiBrowse>("BrowseKeywords", out var settings);
            Answer(Pick("Invoices"));

            // Browsing the Category setting writes the picked category into the setting in the
            // same "name -obj$ID number" form. The keyword lookup then uses it with the Department
            // field.
            Assert.True(settings.Browse("Category", Context, ConnectionSettings));
            Assert.Equal("Invoices -obj$ID 1", settings["Category"].Value);

            settings["CategoryField"].Value = "Department";
            settings["DisplayAsList"].Value = "true";
            var values = new List<string>();
            // With DisplayAsList set, the keyword field is expected as a drop-down list, and its
            // values are the field's keywords in the order shown.
            Assert.Equal(ActionResult.Success, action.GetKfiFieldType(Context, ConnectionSettings, settings, out var field_type));
            Assert.Equal(KfiFieldTypes.Droplist, field_type);
            Assert.Equal(ActionResult.Success, action.GetFieldValues(Context, ConnectionSettings, settings, values, new List<string>()));
            Assert.Equal(new[] { "Finance", "Sales" }, values);
        }

        [Fact]
        public void UploadDocumentListsCustomFieldsAndUploadsTypedValuesWithTableRows()
        {
            var action = ClientAction<IUploadDocument>("UploadDocument", out var settings);
            var field_set = new FieldSet();
            action.GetBuiltinUploadFields(Context, ConnectionSettings, settings, field_set);
            field_set.Set("Category", "Invoices");

            Assert.Equal(ActionResult.Success, action.GetCustomUploadFields(Context, ConnectionSettings, settings, field_set, field_set));
            // Table columns are offered per row, as "Items:1:ItemAmount", with their type. The
            // table field "Items" and the Counter field are not offered as upload fields, while a
            // multiple keyword field is typed "Keyword Multi".
            var custom = field_set.All.Where(field => !field.BuiltIn).ToDictionary(field => field.Name, field => field.SelectedType);
            Assert.Equal("Currency", custom["Items:1:ItemAmount"]);
            Assert.Equal("Keyword Multi", custom["Tags"]);
            Assert.DoesNotContain("Items", custom.Keys);
            Assert.DoesNotContain("Counter", custom.Keys);

            var keyword = "";
            Answer(Pick("Sales"));
            // Browsing a table row's keyword column returns the picked keyword's text in the ref
            // argument and reports DisplayedCompleted.
            Assert.Equal(ActionResult.DisplayedCompleted, action.BrowseStaticFieldValue(Context, ConnectionSettings, settings, field_set, "Items:1:ItemDepartment", ref keyword));
            Assert.Equal("Sales", keyword);

            field_set.Set("InvoiceNo", "INV-4004");
            field_set.Set("Quantity", "12");
            field_set.Set("Paid", "yes");
            field_set.Set("Items:1:ItemDescription", "Bolts");
            field_set.Set("Items:1:ItemAmount", "4.50");
            field_set.Set("Items:2:ItemDescription", "Nuts");
            var references = new DocumentReferenceCollection();

            Assert.Equal(ActionResult.Success, action.UploadDocument(Context, ConnectionSettings, settings, field_set, WorkFile("upload.txt", "upload"), null, references, null));
            var document = Store().Documents.Single(stored => stored.No == 2);
            Assert.Equal("2", references.Single().Value);
            // The test expects each value converted by its field type before it is stored as text:
            // "yes" for Paid comes back as "1" and "4.50" as "4.5". The two item descriptions, one
            // per table row, are stored under one column name.
            Assert.Equal(new[] { "12" }, Values(document, "Quantity"));
            Assert.Equal(new[] { "1" }, Values(document, "Paid"));
            Assert.Equal(new[] { "Bolts", "Nuts" }, Values(document, "ItemDescription"));
            Assert.Equal(new[] { "4.5" }, Values(document, "ItemAmount"));
        }
    }
}
