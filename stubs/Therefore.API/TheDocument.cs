// Stand-in for the document server's API (TheAPI): documents, their index data and streams, kept in
// the store; a stream is handed out for writing as a managed COM IStream.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace Therefore.API
{
    public class TheDocument : IDisposable
    {
        private StoreDocument _stored;
        private readonly List<string> _newStreams = new List<string>();
        private MemoryStream _checkedOutStream;

        public TheIndexData IndexData { get; } = new TheIndexData();

        /// <summary>
        /// Lists the store's documents; doc_no is 0 when the dialog is cancelled.
        /// </summary>
        public void SelectDocument(int default_doc_no, TheServer server, out int doc_no, out int stream_no)
        {
            var documents = server.Data.Documents;
            var chosen = Stubs.ListDialog.Choose("Select a document", "Documents", documents.Select(document => $"{document.No}: {document.Title}"), new[] { documents.FindIndex(document => document.No == default_doc_no) });
            doc_no = chosen != null && chosen.Any() ? documents[chosen[0]].No : 0;
            stream_no = 0;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
            _checkedOutStream?.Dispose();
        }

        public void Retrieve(int doc_no, string version_info, TheServer server)
        {
            _stored = server.Data.Documents.FirstOrDefault(document => document.No == doc_no) ?? throw new Exception($"Document {doc_no} not found");
        }

        public void Retrieve(int doc_no, int version, string version_info, TheServer server, bool read_only)
            => Retrieve(doc_no, version_info, server);

        private StoreStream Stream(int stream_no)
            => stream_no >= 0 && stream_no < _stored.Streams.Count ? _stored.Streams[stream_no] : throw new Exception($"Document {_stored.No} has no stream {stream_no}");

        /// <summary>
        /// Copies the stream into the folder under its own file name and returns the new file's path.
        /// </summary>
        public string ExtractStream(int stream_no, string folder)
        {
            var stream = Stream(stream_no);
            var path = Path.Combine(folder, stream.Name);
            File.Copy(Path.Combine(StoreData.Folder, stream.File), path, true);
            return path;
        }

        public void Create(ref string document_path)
        {
            _stored = null;
        }

        public void AddStream(string file_path, string stream_name, int flags)
        {
            _newStreams.Add(file_path);
        }

        /// <summary>
        /// Stores a new document with its index values and streams and returns its number.
        /// </summary>
        public int Archive(TheServer server, int folder_no, string comments, bool keep_open)
        {
            var data = server.Data;
            var document = new StoreDocument
            {
                No = data.Documents.Select(existing => existing.No).DefaultIfEmpty().Max() + 1,
                Category = (IndexData.Category ?? throw new Exception("No category is set")).No,
                Comment = comments,
                Values = IndexData.ToValues()
            };
            foreach (var path in _newStreams)
            {
                var file = $"doc{document.No}-v1-{document.Streams.Count}{Path.GetExtension(path)}";
                File.Copy(path, Path.Combine(StoreData.Folder, file));
                document.Streams.Add(new StoreStream { Name = Path.GetFileName(path), File = file });
            }
            data.Documents.Add(document);
            data.Save();
            return document.No;
        }

        private StoreDocument Find(StoreData data) => data.Documents.First(document => document.No == _stored.No);

        private StoreDocument FindCheckedOut(StoreData data, TheServer server)
        {
            var document = Find(data);
            return string.Equals(document.CheckedOutBy, server.UserName, StringComparison.OrdinalIgnoreCase) ? document : throw new Exception($"Document {document.No} is not checked out");
        }

        /// <summary>
        /// Returns 1 when checked out to this user; 0, with the holder's name, when another user has it.
        /// </summary>
        public int CheckOut(TheServer server, int flags, out string current_user, out int checked_out_no)
        {
            var data = server.Data;
            var document = Find(data);
            current_user = document.CheckedOutBy ?? "";
            checked_out_no = document.No;
            if (!string.IsNullOrEmpty(document.CheckedOutBy) && !string.Equals(document.CheckedOutBy, server.UserName, StringComparison.OrdinalIgnoreCase)) return 0;
            document.CheckedOutBy = server.UserName;
            data.Save();
            return 1;
        }

        /// <summary>
        /// Releases this user's check-out without storing a version.
        /// </summary>
        public void UndoCheckOut(TheServer server)
        {
            var data = server.Data;
            var document = FindCheckedOut(data, server);
            document.CheckedOutBy = null;
            data.Save();
        }

        public void GetStreamInfo(int stream_no, out string file_name)
        {
            file_name = Stream(stream_no).Name;
        }

        public object GetStream(int stream_no)
        {
            _checkedOutStream = new MemoryStream();
            var bytes = File.ReadAllBytes(Path.Combine(StoreData.Folder, Stream(stream_no).File));
            _checkedOutStream.Write(bytes, 0, bytes.Length);
            _checkedOutStream.Position = 0;
            return new ManagedStream(_checkedOutStream);
        }

        /// <summary>
        /// Stores the written stream as stream 0 of a new version and returns the document number.
        /// </summary>
        public int CheckIn(TheServer server, string comments)
        {
            var data = server.Data;
            var document = FindCheckedOut(data, server);
            document.Version++;
            if (_checkedOutStream != null)
            {
                var file = $"doc{document.No}-v{document.Version}-0{Path.GetExtension(document.Streams[0].Name)}";
                File.WriteAllBytes(Path.Combine(StoreData.Folder, file), _checkedOutStream.ToArray());
                document.Streams[0].File = file;
            }
            document.CheckedOutBy = null;
            document.Comment = comments;
            data.Save();
            return document.No;
        }
    }

    public class TheTableDataType
    {
        internal List<Dictionary<string, object>> Rows { get; } = new List<Dictionary<string, object>>();

        /// <summary>
        /// Rows are 0-based and filled in order: a row can be set once the one before it is.
        /// </summary>
        public void SetValue(string col_name, int row, object value)
        {
            if (row < 0 || row > Rows.Count) throw new Exception($"Table row {row} set before row {Rows.Count}");
            if (row == Rows.Count) Rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            Rows[row][col_name] = value;
        }
    }

    public class TheIndexData
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TheTableDataType> _tables = new Dictionary<string, TheTableDataType>(StringComparer.OrdinalIgnoreCase);

        public TheCategory Category { get; private set; }
        public int DocNo { get; private set; }

        public void SetCategory(int category_no, TheServer server)
        {
            Category = new TheCategory();
            Category.Load(category_no, server);
        }

        public void SetCategory(string category_name, TheServer server)
        {
            Category = new TheCategory();
            Category.Load(category_name, server);
        }

        /// <summary>
        /// A multiple keyword field takes an int array and keeps every id.
        /// </summary>
        public void SetValueByColName(string col_name, object value)
        {
            _values[Category.GetFieldByColName(col_name).ColName] = value;
        }

        public TheTableDataType GetTableValue(int field_no)
            => _tables.TryGetValue(Category.GetFieldByFieldNo(field_no).IndexDataFieldName, out var table) ? table : new TheTableDataType();

        public void SetTableValue(string field_name, TheTableDataType table)
        {
            _tables[Category.GetFieldByColName(field_name).IndexDataFieldName] = table;
        }

        /// <summary>
        /// The store declares no dependent fields, so there is nothing to fill.
        /// </summary>
        public void FillDependentFields(TheServer server)
        {
        }

        /// <summary>
        /// The newest document of the category whose values include every value set here; DocNo is 0
        /// when there is none.
        /// </summary>
        public TheIndexData GetAutoAppendIxData(TheServer server)
        {
            var values = ToValues();
            var match = server.Data.Documents.LastOrDefault(document => document.Category == Category.No
                && values.All(value => document.Values.Any(stored => string.Equals(stored.Col, value.Col, StringComparison.OrdinalIgnoreCase) && stored.Row == value.Row && stored.Text == value.Text)));
            var result = new TheIndexData { Category = Category, DocNo = match?.No ?? 0 };
            foreach (var value in match?.Values.Where(stored => stored.Row == 0) ?? Enumerable.Empty<StoreValue>())
            {
                result._values[value.Col] = value.Text;
            }
            return result;
        }

        public void CopyFrom(TheIndexData other)
        {
            foreach (var value in other._values.Where(pair => !_values.ContainsKey(pair.Key)).ToList())
            {
                _values[value.Key] = value.Value;
            }
        }

        /// <summary>
        /// A plain index form, one text box per column field; returns 1 on OK and keeps what was typed.
        /// </summary>
        public int EditIxData(TheServer server, string title, string caption, string file_name)
        {
            var fields = Category.Fields.Where(field => !string.IsNullOrEmpty(field.ColName) && field.BelongsToTable == 0 && field.FieldType != TheCategoryFieldType.TableField).ToList();
            using (var form = new Form { Text = $"Index data: {file_name}", Width = 420, Height = 60 + 30 * (fields.Count + 1), StartPosition = FormStartPosition.CenterScreen })
            {
                var boxes = new List<TextBox>();
                for (var i = 0; i < fields.Count; i++)
                {
                    _values.TryGetValue(fields[i].ColName, out var value);
                    form.Controls.Add(new Label { Text = fields[i].Caption, Left = 10, Top = 10 + 30 * i, Width = 150 });
                    boxes.Add(new TextBox { Name = fields[i].ColName, Text = value == null ? "" : string.Join("|", Texts(value)), Left = 170, Top = 10 + 30 * i, Width = 220 });
                }
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 230, Top = 10 + 30 * fields.Count };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 315, Top = 10 + 30 * fields.Count };
                form.Controls.AddRange(boxes.Cast<Control>().Concat(new[] { ok, cancel }).ToArray());
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != DialogResult.OK) return 0;
                foreach (var box in boxes)
                {
                    if (box.Text.Length > 0) _values[box.Name] = box.Text; else _values.Remove(box.Name);
                }
                return 1;
            }
        }

        private static IEnumerable<string> Texts(object value)
            => (value is int[] ids ? ids.Cast<object>() : new[] { value }).Select(item => item is DateTime date ? date.ToString("yyyy-MM-dd") : Convert.ToString(item, CultureInfo.InvariantCulture));

        internal List<StoreValue> ToValues()
        {
            var values = _values.Where(pair => pair.Value != null).SelectMany(pair => Texts(pair.Value).Select(text => new StoreValue { Col = pair.Key, Text = text }));
            var rows = _tables.Values.SelectMany(table => table.Rows.SelectMany((row, index) => row.Where(pair => pair.Value != null)
                .SelectMany(pair => Texts(pair.Value).Select(text => new StoreValue { Col = pair.Key, Row = index + 1, Text = text }))));
            return values.Concat(rows).ToList();
        }
    }

    /// <summary>
    /// A COM IStream over a managed stream.
    /// </summary>
    internal class ManagedStream : IStream
    {
        private readonly Stream _stream;

        internal ManagedStream(Stream stream)
        {
            _stream = stream;
        }

        public void Read(byte[] buffer, int count, IntPtr read_count)
        {
            var read = _stream.Read(buffer, 0, count);
            if (read_count != IntPtr.Zero) Marshal.WriteInt32(read_count, read);
        }

        public void Write(byte[] buffer, int count, IntPtr written_count)
        {
            _stream.Write(buffer, 0, count);
            if (written_count != IntPtr.Zero) Marshal.WriteInt32(written_count, count);
        }

        public void Seek(long offset, int origin, IntPtr new_position)
        {
            var position = _stream.Seek(offset, (SeekOrigin)origin);
            if (new_position != IntPtr.Zero) Marshal.WriteInt64(new_position, position);
        }

        public void SetSize(long new_size) => _stream.SetLength(new_size);

        /// <summary>
        /// Stat ignores its flags argument and fills only the size and type, so no name is returned
        /// even when the caller asks for one. A COM stream's Stat fills the name unless
        /// STATFLAG_NONAME is passed.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int flags) => stat = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = _stream.Length, type = 2 };

        public void Commit(int flags) => _stream.Flush();

        /// <summary>
        /// CopyTo, Revert, LockRegion, UnlockRegion and Clone all throw NotSupportedException here.
        /// Through COM interop the caller gets a failing HRESULT instead of the copy or clone a
        /// full COM stream gives.
        /// </summary>
        public void CopyTo(IStream target, long count, IntPtr read_count, IntPtr written_count) => throw new NotSupportedException();

        public void Revert() => throw new NotSupportedException();

        public void LockRegion(long offset, long count, int lock_type) => throw new NotSupportedException();

        public void UnlockRegion(long offset, long count, int lock_type) => throw new NotSupportedException();

        public void Clone(out IStream clone) => throw new NotSupportedException();
    }
}
