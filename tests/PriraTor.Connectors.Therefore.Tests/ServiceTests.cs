/*
 * Runs the service connector's actions against the store that TestHost copies for each test:
 * sign-in checks, lookups, download, search, and uploads that create documents, versions, table
 * rows and keywords. Each test gets an action from ServiceAction, which also returns that action's
 * default settings. It then overrides settings or upload fields, awaits or blocks on the async
 * call, and checks the status and the store reloaded through Store(). xUnit creates a new instance
 * for every test, so uploads and the changed password never carry over into another test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core.DataTypes;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Xunit;

namespace PriraTor.Connectors.Therefore.Tests
{
    public class ServiceTests : TestHost
    {
        /// <summary>
        /// No interactive sign-in is asked for; every action call below passes this authorisation
        /// together with the shared ConnectionSettings.
        /// </summary>
        private readonly ClientAuthorisation _authorisation = new ClientAuthorisation { Type = InteractiveAuthorisationTypes.NotRequired };

        /// <summary>
        /// Turns a lookup into "Name=Value" strings so tests can compare plain arrays, e.g. a value
        /// named Finance with value 1 becomes "Finance=1". Success is asserted first, so a failed
        /// lookup stops the test here.
        /// </summary>
        private string[] Lookup(string id, params (string setting, string value)[] values)
        {
            var result = LookupResult(id, values);
            Assert.Equal(StatusCodes.Success, result.Status);
            return result.Values.Select(value => $"{value.Name}={value.Value}").ToArray();
        }

        private Sdk.Service.Actions.Lookup.LookupValuesResult LookupResult(string id, params (string setting, string value)[] values)
        {
            var action = ServiceAction<ILookup>(id, out var settings);
            foreach (var (setting, value) in values)
            {
                // Overrides the defaults that ServiceAction created, one named setting at a time.
                settings[setting].Value = value;
            }
            // .Result blocks until the lookup finishes; an exception from the task surfaces
            // wrapped in an AggregateException.
            return action.LookupValuesAsync(Context, ConnectionSettings, _authorisation, settings, CancellationToken.None).Result;
        }

        private (ActionResult result, string document_id) Upload(string document_path, params (string name, string value)[] values)
        {
            var action = ServiceAction<IUpload>("UploadDocument", out var settings);
            var field_set = new FieldSet();
            // Category is set between the two field requests, so the custom-field request already
            // carries it. Every upload here files into Invoices.
            action.GetBuiltinUploadFieldsAsync(Context, ConnectionSettings, _authorisation, settings, field_set, CancellationToken.None).Wait();
            field_set.Set("Category", "Invoices");
            action.GetCustomUploadFieldsAsync(Context, ConnectionSettings, _authorisation, settings, field_set, field_set, CancellationToken.None).Wait();
            // Caller values are applied last, after both field requests have run.
            foreach (var (name, value) in values)
            {
                field_set.Set(name, value);
            }
            var references = new DocumentReferenceCollection();
            var result = action.UploadDocumentAsync(Context, ConnectionSettings, _authorisation, settings, field_set, document_path, null, references, CancellationToken.None).Result;
            // The action reports the created or updated document through references.
            // SingleOrDefault gives null when nothing was added, as on a refused upload, and
            // throws if more than one was added.
            return (result, references.SingleOrDefault()?.Value);
        }

        [Fact]
        public void CheckUserAuthConnectsOrRefuses()
        {
            Assert.Equal(StatusCodes.Success, ServiceConnector.CheckUserAuth(Context, ConnectionSettings, _authorisation).Status);

            // Only this instance's settings change; the next check must now fail with a login
            // error.
            ConnectionSettings["Password"].Value = "wrong";
            var refused = ServiceConnector.CheckUserAuth(Context, ConnectionSettings, _authorisation);
            Assert.Equal(StatusCodes.BadRequest, refused.Status);
            Assert.Contains(refused.Errors, error => error.Contains("Login failed"));
        }

        [Fact]
        public async Task DocumentDownloadReturnsTheStreamsBytes()
        {
            var action = ServiceAction<IDownload>("Document", out var settings);

            var result = await action.GetContentStreamAsync(Context, ConnectionSettings, _authorisation, settings, "1", CancellationToken.None);
            Assert.Equal(StatusCodes.Success, result.Status);
            // The whole stream is read as text and compared with the sample stream file for
            // document 1.
            using (var reader = new StreamReader(result.ContentStream))
            {
                Assert.Equal(File.ReadAllText(Path.Combine(StoreFolder, "doc1-v1-0.txt")), reader.ReadToEnd());
            }
            // Only the part before the first space is compared, so "invoice-1001 x.txt" gives
            // "invoice-1001".
            Assert.Equal("invoice-1001", Path.GetFileNameWithoutExtension(result.FileName).Split(' ')[0]);
        }

        [Fact]
        public void LookupsReturnTheirValues()
        {
            Assert.Equal(new[] { "Contracts=Contracts", "Invoices=Invoices" }, Lookup("Categories"));
            Assert.Equal(new[] { "Customer Case=1" }, Lookup("Case Definition"));
            Assert.Equal(new[] { "Customer=Customer", "Status=Status" }, Lookup("Category Fields", ("CaseDefintionNo", "1")));
            // Keyword values come back as name=id pairs, and the arrays are compared in the order
            // returned.
            Assert.Equal(new[] { "Finance=1", "Sales=2" }, Lookup("Lookup Keywords", ("Category", "Invoices -obj$ID 1"), ("CategoryField", "Department")));
        }

        [Fact]
        public void LookupNeedsACategoryOrACaseDefinition()
        {
            // Neither a Category nor a CaseDefintionNo override is passed, so the lookup must
            // refuse with a user error instead of listing fields.
            var result = LookupResult("Category Fields");

            Assert.Equal(StatusCodes.AR_USER_ERROR, result.Status);
            Assert.Equal("Category or Case Definition No is required", result.Errors.Single());
        }

        [Fact]
        public async Task PoolReusesTheConnectionAcross51Calls()
        {
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured because reuse is checked in the pool's console message.
            // The original writer is restored in finally so output isn't lost after the test.
            Console.SetOut(log);
            try
            {
                // The 51 lookups run one after another on a pool thread. The 60-second WhenAny
                // guards against a hang: Assert.Same fails if the delay finishes first.
                var lookups = Task.Run(() => Enumerable.Range(0, 51).Select(i => Lookup("Categories").Length).ToList());
                Assert.Same(lookups, await Task.WhenAny(lookups, Task.Delay(TimeSpan.FromSeconds(60))));
                Assert.All(await lookups, count => Assert.Equal(2, count));
            }
            finally
            {
                Console.SetOut(console);
            }
            // Checked after the writer is restored; the message names the user from
            // ConnectionSettings.
            Assert.Contains("Using existing connection: UserID=clerk", log.ToString());
        }

        [Fact]
        public async Task SearchFindsAnArchivedDocumentByAnIndexValue()
        {
            var action = ServiceAction<ISearch>("SearchDocuments", out var settings);
            var types = await action.GetSearchTypesAsync(Context, ConnectionSettings, _authorisation, settings, CancellationToken.None);
            // The action offers exactly one search type, whose fields are the three search modes
            // in this order.
            Assert.Equal(new[] { "Index", "Content", "Both" }, types.SearchTypes.Single().Fields.Select(field => field.Id));

            var query = new SearchQuery();
            // This filter must match exactly one sample document; Single fails if it matches none
            // or several.
            query.Filters.Add(new SearchFilter { FieldId = "Index", Operator = FilterOperators.StartsWith, Value = "inv-10" });
            var result = await action.SearchNodesAsync(Context, ConnectionSettings, _authorisation, settings, query, null, CancellationToken.None);

            Assert.Equal(StatusCodes.Success, result.Status);
            Assert.Equal("1", result.Nodes.Single().Id);
            Assert.Equal("invoice-1001.txt", result.Nodes.Single().Name);
        }

        [Fact]
        public void UploadCreatesADocumentWithTableRowsFromALineItemsCsv()
        {
            // The Skip column marks rows to drop. Nuts says "yes" and is missing from the stored
            // rows below, which leaves Bolts and Washers.
            WorkFile("lines.csv", "Desc,Amount,Skip\nBolts,10.50,no\nNuts,3.25,yes\nWashers,1.10,no\n");

            // Each "Items:1:" field maps a table column to a CSV header, e.g. ItemDescription to
            // Desc. lines.csv is given as a bare name, and it sits in WorkFolder beside
            // upload.txt.
            var (result, document_id) = Upload(WorkFile("upload.txt", "upload"),
                ("InvoiceNo", "INV-5005"), ("Line Items Index Path", "lines.csv"),
                ("Items:1:ItemDescription", "Desc"), ("Items:1:ItemAmount", "Amount"), ("Items:1:Skip Line", "Skip"));

            Assert.Equal(StatusCodes.Success, result.Status);
            var document = Store().Documents.Single(stored => stored.No.ToString() == document_id);
            Assert.Equal(new[] { "INV-5005" }, Values(document, "InvoiceNo"));
            Assert.Equal(new[] { "Bolts", "Washers" }, Values(document, "ItemDescription"));
            // Amounts are stored as numbers, so 10.50 comes back as "10.5" and 1.10 as "1.1".
            Assert.Equal(new[] { "10.5", "1.1" }, Values(document, "ItemAmount"));
        }

        [Fact]
        public void UploadAddsAVersionToAParentDocument()
        {
            // Naming a parent document adds a version to document 1 instead of creating a new
            // document, so the returned reference is the parent's number.
            var (result, document_id) = Upload(WorkFile("corrected.txt", "corrected"), ("Parent Document", "1"));

            Assert.Equal(StatusCodes.Success, result.Status);
            Assert.Equal("1", document_id);
            var document = Store().Documents.Single();
            Assert.Equal(2, document.Version);
            // After the version is added, the document must no longer be checked out.
            Assert.Null(document.CheckedOutBy);
            // Streams[0].File names the stream file in the store folder, which now holds the
            // uploaded text.
            Assert.Equal("corrected", File.ReadAllText(Path.Combine(StoreFolder, document.Streams[0].File)));
        }

        [Fact]
        public void AddVersionRefusesAnotherFileType()
        {
            // The .pdf extension doesn't match document 1's .txt stream, so the new version is
            // refused.
            var (result, _) = Upload(WorkFile("corrected.pdf", "corrected"), ("Parent Document", "1"));

            Assert.Equal(StatusCodes.Error, result.Status);
            Assert.Equal("File type '.pdf' is incompatible with stream type '.txt'", result.Errors.Single());
            // Even on refusal, the parent must not be left checked out.
            Assert.Null(Store().Documents.Single().CheckedOutBy);
        }

        [Fact]
        public void KeywordValuesAreResolvedCreatedOrRefused()
        {
            // Tags takes several values joined by " || ". Urgent resolves to the existing keyword
            // 1, and FindOrCreate:Later creates keyword 3 in dictionary type 2.
            var (result, document_id) = Upload(WorkFile("keywords.txt", "keywords"),
                ("Department", "2"), ("Tags", "Urgent || FindOrCreate:Later"));

            Assert.Equal(StatusCodes.Success, result.Status);
            var store = Store();
            var document = store.Documents.Single(stored => stored.No.ToString() == document_id);
            // Department given as "2" is stored as that keyword id.
            Assert.Equal(new[] { "2" }, Values(document, "Department"));
            Assert.Equal(new[] { "1", "3" }, Values(document, "Tags"));
            Assert.Contains(store.KeywordDictionaries.Single(dictionary => dictionary.TypeNo == 2).Keywords, keyword => keyword.Name == "Later" && keyword.ID == 3);

            // FindOrCreate on a name that isn't found adds a keyword, and it gets the next id, 4.
            var (created, created_id) = Upload(WorkFile("archive.txt", "archive"), ("Department", "FindOrCreate:archive"));
            Assert.Equal(StatusCodes.Success, created.Status);
            Assert.Equal(new[] { "4" }, Values(Store().Documents.Single(stored => stored.No.ToString() == created_id), "Department"));

            // A name without the FindOrCreate prefix must match an existing keyword. Nobody
            // doesn't, so the upload fails.
            var (refused, _) = Upload(WorkFile("unknown.txt", "unknown"), ("Department", "Nobody"));
            Assert.Equal(StatusCodes.Error, refused.Status);
            Assert.Contains("Could not find keyword by name 'Nobody", refused.Errors.Single());
        }
    }
}
