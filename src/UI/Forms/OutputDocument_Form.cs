/*
 * ShowDialog loads the category names from the client, preselects the remembered default category
 * and shows the form modally. OkButton_Click does the filing and closes the form only when it
 * succeeds, by setting DialogResult. The filed id passes from the click handler to the caller
 * through _documentId, which ShowDialog resets before showing. A successful new document also
 * stores its category back into the shared settings as the next default.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PriraTor.Connectors.Therefore.Common;
using PriraTor.Connectors.Therefore.Library;

namespace PriraTor.Connectors.Therefore.UI.Forms
{
    /// <summary>
    /// Files a document as a new document of the chosen category, with the server's index form
    /// asking for its index values, or as a new version of the previous document. The dialog stays
    /// open when the index form is cancelled or the filing fails.
    /// </summary>
    internal class OutputDocument_Form : Form
    {
        private readonly IThereforeClient _client;
        private readonly OutputFormSettings _settings;
        private readonly Label _documentLabel = new Label { Dock = DockStyle.Top };
        private readonly ListBox _categoryList = new ListBox { Dock = DockStyle.Fill };
        private readonly TextBox _commentText = new TextBox { Dock = DockStyle.Bottom };
        private readonly CheckBox _versionCheck = new CheckBox { Dock = DockStyle.Bottom, AutoSize = true };
        private readonly Label _errorLabel = new Label { Dock = DockStyle.Bottom, ForeColor = Color.Red, AutoSize = true };
        private string _documentPath;
        private int _previousDocumentId;
        /// <summary>
        /// Set only by a successful OK click; ShowDialog hands it out after the form closes.
        /// </summary>
        private int _documentId;

        public OutputDocument_Form(IThereforeClient client, OutputFormSettings settings)
        {
            _client = client;
            _settings = settings;

            Text = "Output Document";
            Width = 420;
            Height = 360;
            StartPosition = FormStartPosition.CenterScreen;

            var ok_button = new Button { Text = "OK", Dock = DockStyle.Right };
            // Cancel closes the form through its DialogResult alone. OK has none, so the form
            // stays open until OkButton_Click sets DialogResult itself.
            var cancel_button = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            var button_panel = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            button_panel.Controls.AddRange(new Control[] { ok_button, cancel_button });
            ok_button.Click += OkButton_Click;

            // The Fill list is added first so it is docked last and takes only the space that the
            // Top and Bottom controls leave.
            Controls.Add(_categoryList);
            Controls.Add(new Label { Text = "Category", Dock = DockStyle.Top });
            Controls.Add(_documentLabel);
            Controls.Add(new Label { Text = "Comment", Dock = DockStyle.Bottom });
            Controls.Add(_commentText);
            Controls.Add(_versionCheck);
            Controls.Add(_errorLabel);
            Controls.Add(button_panel);

            AcceptButton = ok_button;
            CancelButton = cancel_button;
        }

        /// <summary>
        /// document_id is the filed document's id when the dialog closes with OK, and 0 otherwise.
        /// </summary>
        public DialogResult ShowDialog(string document_path, int previous_document_id, out int document_id)
        {
            _documentPath = document_path;
            _previousDocumentId = previous_document_id;
            // Resetting here keeps a cancelled or failed showing from handing out an id from an
            // earlier one.
            _documentId = 0;

            _documentLabel.Text = $"Document: {Path.GetFileName(document_path)}";
            _versionCheck.Text = $"File as a new version of document {previous_document_id}";
            // The version choice appears only for a previous document id above 0.
            _versionCheck.Visible = previous_document_id > 0;

            var category_names = _client.GetCategoryNames();
            if (category_names.Success)
            {
                _categoryList.Items.AddRange(category_names.Value.ToArray());
                _categoryList.SelectedItem = _settings.DefaultCategory;
            }
            else
            {
                // On failure the dialog still opens, with an empty list and the error shown.
                _errorLabel.Text = category_names.ErrorMessage;
            }

            var result = ShowDialog();
            document_id = _documentId;
            return result;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            var category_name = _categoryList.SelectedItem as string;
            ClientResult<int> result;

            // Filing as a version needs no category, so the category check below applies only to a
            // new document.
            if (_versionCheck.Visible && _versionCheck.Checked)
            {
                result = _client.AddVersion(_documentPath, _previousDocumentId, _commentText.Text);
            }
            else if (String.IsNullOrEmpty(category_name))
            {
                _errorLabel.Text = "Select a category";
                return;
            }
            else
            {
                // Only the category name is used, with id 0, and no field values are passed,
                // because the index form collects them.
                result = _client.CreateDocument(_documentPath, category_name, 0, _commentText.Text, null, show_profile_form: true);
            }

            if (result.Success)
            {
                _documentId = result.Value;
                // When versioning with nothing selected the default is left alone; a category
                // still selected while versioning becomes the default even though it was not used.
                if (category_name != null)
                    _settings.DefaultCategory = category_name;
                // Setting DialogResult closes the modal form and makes ShowDialog return OK.
                DialogResult = DialogResult.OK;
            }
            else if (!result.Cancelled)
            {
                _errorLabel.Text = result.ErrorMessage;
            }
        }
    }
}
