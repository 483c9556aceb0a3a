/*
 * Imports an uploaded CSV into the remote API, one header record at a time, and uploads each
 * colorway's image. Import first loads the folder list, then enumerates ReadHeaders. ReadHeaders
 * groups consecutive rows into a HeaderUpdate, and each one goes through CreateHeaderAsync and
 * then UploadImages. Any failing header or image has its source rows written by CsvLog to a
 * "failed" copy of the CSV, with an added error column. Progress goes to the upload record in the
 * database. ReadHeaders and ReadFolderRecord share one forward-only CsvReader, so their results
 * must be consumed in order. ColorwayCsvRows carries each colorway's source row from parsing
 * through to image-upload error reporting.
 */
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using DraraRa.Service.Helpers;
using DraraRa.Service.Helpers.Extensions;
using DraraRa.Service.Model.FileUpload;
using DraraRa.Service.Services;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Hangfire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace DraraRa.Service.Tasks;

/// <summary>
/// ColorwayCsvRows lives on the instance, so entries added during one Import stay until the
/// instance is dropped.
/// </summary>
public class ProcessCsv(IConfiguration configuration,
    UploadDbService uploadDbService,
    IHttpClientFactory httpClientFactory,
    ILogger<ProcessCsv> logger)
{
    /// <summary>
    /// Keyed by ColorwayUpdate reference, because that class does not override Equals. Filled by
    /// ReadFolderRecord and read by UploadImages, so a failed image upload can write back the exact
    /// CSV row of its colorway. Every colorway is a new object, so Add never meets a duplicate key.
    /// </summary>
    private readonly Dictionary<ColorwayUpdate, string[]> ColorwayCsvRows = new();

    /// <summary>
    /// Runs the whole import for one file: folder lookup, row grouping, header create/update, image
    /// upload, progress updates, and cleanup or error logging. Row-level failures do not stop the
    /// loop; only exceptions escaping the loop mark the whole file as failed.
    /// </summary>
    public async Task Import(Guid dbRecordId, string filename, string userId, string masterFolder)
    {
        var client = ApiClient.CreatePublicApiClient(configuration, userId);
        // The record may be null; ReportProgress then does nothing.
        var fileRecord = uploadDbService.GetRecord(dbRecordId);

        // Fetched before the file check and outside the try block, so an error response throws out
        // of Import itself. Folder names are matched case-insensitively, and a repeated name keeps
        // the id of its first occurrence.
        var foldersMap = (await client.ExecuteAsync(new RestRequest($"{masterFolder}/Folders", Method.Get)))
            .Map(ThrowIfErrorResponse)
            ?.Content
            ?.Map(JsonConvert.DeserializeObject<List<JObject>>)
            ?.GroupBy(folder => folder["name"]!.ToString(), folder => folder["id"]!.ToString(), StringComparer.InvariantCultureIgnoreCase)
            .ToDictionary(gr => gr.Key, gr => gr.First(), StringComparer.InvariantCultureIgnoreCase);

        // Caches schemas per folder id, so each folder's schema is fetched at most once per
        // import, on the first row that names it.
        var folderSchemas = new Dictionary<string, List<(string fieldId, Func<string?, object?> fieldValue)>>(StringComparer.OrdinalIgnoreCase);

        // A missing file ends the job silently, without touching the progress record.
        if (!File.Exists(filename))
        {
            return;
        }

        Exception? error = null;
        // ChangeExtension replaces only the last extension, so "uploads/data.csv" becomes
        // "uploads/data.failed.csv".
        var failedFilename = Path.ChangeExtension(filename, "failed.csv");

        using (var filestream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = new StreamReader(filestream))
        using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
        using (var csvLog = new CsvLog(csv, failedFilename, masterFolderPkNames.GetValueOrDefault(masterFolder, "[style_id]")))
        {
            csv.Configuration.Delimiter = ",";
            // Trimming applies to every field, so " M " and "M" group and compare the same.
            csv.Configuration.TrimOptions |= TrimOptions.Trim;
            var booleanOptions = csv.Configuration.TypeConverterOptionsCache.GetOptions<bool>();
            // An empty cell converts to false for typed bool reads instead of failing conversion.
            booleanOptions.BooleanFalseValues.AddRange(new[] { "" });
            // Length counts bytes while CharPosition counts characters, so the percentage is
            // approximate. For example, 5000 characters read of a 20000-byte file reports 25.
            var length = filestream.Length;

            try
            {
                // ReadHeaders yields lazily, so each iteration reads just the rows of one header.
                // That result is chained into the create/update call and then into the image
                // uploads, and a failure is handed to csvLog.WriteError.
                foreach (var header in ReadHeaders(csv, GetFolderSchema, masterFolder))
                {
                    var result = await header.BindAsync(CreateHeaderAsync).BindAsync(UploadImages);
                    result.IfFail(csvLog.WriteError);
                    ReportProgress(fileRecord, (int)((double)csv.Context.CharPosition / length * 100));
                }

                // The status becomes FAILED only when at least one error row was written;
                // otherwise it is left as it was.
                ReportProgress(fileRecord, 100, csvLog.HasErrors ? "FAILED" : null);
            }
            catch (Exception e)
            {
                // Reaches here for exceptions thrown outside the per-header results, such as a
                // missing [folder] column or a CsvHelper reading error.
                logger?.LogError(e, "Error processing CSV {filename}", filename);
                error = e;
            }
        }

        if (error is null)
        {
            // Also taken when some rows failed, since those rows are already saved in the failed
            // file; the uploaded source file is queued for deletion as a background job.
            BackgroundJob.Enqueue<JanitorTask>(_ => _.TryToDeleteOrQueueForLaterIfFailed(filename, userId));
            return;
        }

        // Keeps the last reported percentage and only changes the status.
        ReportProgress(fileRecord, fileRecord?.PercentDone ?? 0, "FAILED");

        if (error is CsvHelperException csvError)
        {
            // Adds the raw row number and text where CsvHelper stopped, after any rows already
            // logged. For BadDataException a fixed message is used instead of the exception text.
            await File.AppendAllTextAsync(failedFilename,
                $"{Environment.NewLine}CSV reading error on row {csvError.ReadingContext.RawRow} at \"{csvError.ReadingContext.RawRecord}\"" +
                $": {(csvError is BadDataException ? "Bad data found" : csvError.Message)}");
        }
        else
        {
            await File.AppendAllTextAsync(failedFilename, Environment.NewLine + "CSV processing error: " + error.Message);
        }

        (string id, List<(string fieldId, Func<string?, object?> fieldValue)>) GetFolderSchema(string? folder_name) =>
            foldersMap.GetOrDefault(folder_name, name => throw new Exception($"Could not match folder for folder name \"{name}\""))
                .Map(id => (id, folderSchemas.GetOrAdd(id, LoadFolderSchema)));

        // GetFolderSchema above calls this on a cache miss; an unknown folder name throws there
        // before any request is made. Each schema entry pairs a field id with its converter:
        // fields of type TrueFalse go through ProcessSpecialValues, and every other field passes
        // its text unchanged. The request is synchronous, and an error response throws inside
        // ReadFolderRecord's try, failing only that header.
        List<(string fieldId, Func<string?, object?> fieldValue)>? LoadFolderSchema(string folder_id) =>
            client.Execute(new RestRequest($"{masterFolder}/FolderSchema?folderId={folder_id}", Method.Get))
                ?.Map(ThrowIfErrorResponse)
                ?.Content
                ?.Map(JsonConvert.DeserializeObject<List<JObject>>)
                ?.Select(field => (field["fieldId"]!.ToString(),
                    string.Equals(field["fieldType"]?.ToString(), "TrueFalse", StringComparison.OrdinalIgnoreCase)
                        ? (Func<string?, object?>)ProcessSpecialValues
                        : AsIs))
                .ToList();

        // GetColorwayImages runs before the request is built because it removes the "image" field
        // from each colorway. Image paths are therefore not sent in the JSON body and are uploaded
        // separately afterwards.
        async Task<Result<IEnumerable<UploadColorwayParam>>> CreateHeaderAsync(HeaderUpdate header)
        {
            var colorwayImages = GetColorwayImages(header.colorways);
            var response = await client.ExecuteAsync(CreateHeaderRequest(header));
            var (isError, message) = CheckIsErrorResponse(response);

            if (isError)
            {
                // Error results carry the header's CSV rows in Data so CsvLog can copy them into
                // the failed file.
                return new Exception($"Error importing {masterFolder}: {response.ErrorMessage} {message}")
                    .With(ex => ex.Data["CsvRows"] = header.CsvRows);
            }

            if (string.IsNullOrEmpty(response.Content))
            {
                return new Exception($"Error importing {masterFolder}: API returned no content (hint: header might be deleted)")
                    .With(ex => ex.Data["CsvRows"] = header.CsvRows);
            }

            var json = JObject.Parse(response.Content);
            var headerId = json.Value<string>("id");
            // Server colorways indexed by id, so each local colorway's current server image can be
            // looked up.
            var colorways = (json["colorways"] ?? Enumerable.Empty<JToken>())
                .Select(cw => new
                {
                    Id = cw.Value<string>("id"),
                    ColorNumber = cw.Value<string>("colorNumber"),
                    Image = cw.Value<string>("image"),
                })
                .ToLookup(cw => cw.Id);

            // Only colorways that are new (no id) or whose image value differs from the server's
            // get an upload. For example, colorway "c1" with image "a.jpg" whose server image is
            // also "a.jpg" is skipped. The uploads are not run here; each param carries a deferred
            // upload function.
            return Result.ToResult(colorwayImages
                .Where(cw => string.IsNullOrEmpty(cw.colorway.id) || colorways[cw.colorway.id].FirstOrDefault()?.Image != cw.image)
                .Select(cw => new UploadColorwayParam(cw.colorway, headerId!,
                    GetUploadColorwayImageFunc(masterFolder, headerId!, cw.colorway, cw.image, Path.GetDirectoryName(filename)!))));
        }

        // An empty or null id creates a new header in the row's folder; otherwise the existing
        // header is updated. Only fields, colorways and sizes go in the body; CsvRows stays local.
        RestRequest CreateHeaderRequest(HeaderUpdate header) =>
            new RestRequest(string.IsNullOrEmpty(header.id)
                    ? $"{masterFolder}/Header/Create?folderId={header.folder_id}"
                    : $"{masterFolder}/Header/{header.id}/Update", Method.Post)
                .With(request => request.AddJsonBody(new { header.fields, header.colorways, header.sizes }));

        // Runs each deferred upload one after another and collects every failure instead of
        // stopping at the first. Several failures come back as one AggregateException, which
        // CsvLog splits into its inner exceptions.
        async Task<Result<ValueTuple>> UploadImages(IEnumerable<UploadColorwayParam> colorwayParams)
        {
            List<Exception> errors = [];

            foreach (var (colorway, headerId, uploadImage) in colorwayParams)
            {
                var e = (await uploadImage(client)).Match<Exception>(
                    uploaded =>
                    {
                        if (!string.IsNullOrEmpty(uploaded.Item2))
                        {
                            // A returned path means the image was read from the upload's Images
                            // folder, so that file is queued for deletion like the CSV itself.
                            BackgroundJob.Enqueue<JanitorTask>(job => job.TryToDeleteOrQueueForLaterIfFailed(uploaded.Item2!, userId));
                        }

                        // Null stands for "no error" and is filtered out below.
                        return null!;
                    },
                    ex => ex.With(a =>
                    {
                        if (ColorwayCsvRows.GetValueOrDefault(colorway) is { } args)
                        {
                            // The colorway's row and the header id (which may have just been
                            // created) go with the error, so the failed file can point the row at
                            // the existing header.
                            a.Data["CsvRows"] = new List<string[]>() { args };
                            a.Data["HeaderId"] = headerId;
                        }
                    }));

                if (e is not null)
                {
                    errors.Add(e);
                }
            }

            return errors.Count > 0 ? new AggregateException(errors) : Result.ToResult(ValueTuple.Create());
        }
    }

    /// <summary>
    /// Writes to the database only when the percentage changes or a new status is given. A null
    /// status keeps the current one. Database errors are swallowed so progress reporting cannot
    /// abort an import.
    /// </summary>
    private void ReportProgress(FileUpload? fileRecord, int progress, string? status = null)
    {
        if (fileRecord is null)
        {
            return;
        }

        try
        {
            if (fileRecord.PercentDone != progress || (status is not null && fileRecord.Status != status))
            {
                fileRecord.PercentDone = progress;
                fileRecord.Status = status ?? fileRecord.Status;
                uploadDbService.UpdateRecord(fileRecord);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Primary-key column per master folder, matched case-insensitively; any other master folder
    /// falls back to "[style_id]".
    /// </summary>
    private static readonly Dictionary<string, string> masterFolderPkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["style"] = "[style_id]",
        ["material"] = "[material_id]",
        ["image"] = "[image_id]",
        ["color"] = "[color_id]",
    };
    
    /// <summary>
    /// The checks before the local iterator run immediately, not on first enumeration, so a missing
    /// [folder] column throws inside Import's try and fails the whole file. The first CSV line is
    /// always taken as the header row.
    /// </summary>
    private IEnumerable<Result<HeaderUpdate>> ReadHeaders(CsvReader csv, Func<string, (string id, List<(string fieldId, Func<string?, object?> fieldValue)>)> folderSchema, string masterFolder)
    {
        if (!csv.Read())
        {
            // Empty file
            return [];
        }

        // The header row has to be read before any field can be looked up by name.
        csv.ReadHeader();

        // This check is case-sensitive, unlike the special-column set below.
        if (!csv.Context.HeaderRecord.Any(header => header == "[folder]"))
        {
            throw new Exception("CSV doesn't have folder column");
        }

        return ReadHeader();

        // Reads the first data row, then repeatedly calls ReadFolderRecord. Each call leaves the
        // reader already on the first row of the next header, so the loop never calls Read itself.
        // A file with a header line but no data rows yields nothing.
        IEnumerable<Result<HeaderUpdate>> ReadHeader()
        {
            if (!csv.Read())
            {
                yield break;
            }

            var pkColumn = masterFolderPkNames.GetValueOrDefault(masterFolder, "[style_id]");
            // Columns in this set are never sent as header, size or colorway fields. This includes
            // [ErrorMessage], so a failed file written by CsvLog can be imported again.
            var specialColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "[folder]", pkColumn, "[size_range]", "[sample_size]", "[colorway_id]", "[ErrorMessage]"
            };

            // The first of these columns marks where colorway columns begin; see the column split
            // below.
            var statrtOfColorwayFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "color_number", "color_name"
            };

            while (true)
            {
                var (hasRecord, result) = ReadFolderRecord(specialColumns, statrtOfColorwayFields, pkColumn);
                yield return result;

                if (!hasRecord)
                {
                    yield break;
                }
            }
        }

        (bool hasRecord, Result<HeaderUpdate> header) ReadFolderRecord(HashSet<string> specialColumns, HashSet<string> statrtOfColorwayFields, string idField)
        {
            // Consumes every consecutive row of one header, starting at the row the reader is on.
            // It returns whether the reader now sits on a following row.
            var hasRecord = false;
            var csvRows = new List<string[]> { csv.Context.Record };

            // Advances the reader by one row and reports whether that row belongs to the same
            // header. With a non-empty id, rows match on the id column. Otherwise they match on
            // both header_number and [folder]; for example, two rows with header_number "7" and
            // folder "Tops" but no id form one header. The outer hasRecord records whether any row
            // was read at all.
            bool HasRecord()
            {
                var hasId = csv.TryGetField<string>(idField, out var headerId) && !string.IsNullOrEmpty(headerId);

                var header = csv.GetField("header_number");
                var folderName = csv.GetField("[folder]");

                hasRecord = csv.Read();
                
                if (hasRecord)
                {
                    var sameHeader = hasId ? headerId == csv.GetField(idField) : header == csv.GetField("header_number") && folderName == csv.GetField("[folder]");
                    if (sameHeader)
                    {
                        csvRows.Add(csv.Context.Record);
                    }

                    return sameHeader;
                }

                return false;
            }

            try
            {
                // A missing [folder] column passes null, which fails the folder lookup for this
                // header. ToDictionary throws if the schema repeats a field id.
                var (folder, schema) = folderSchema(csv.TryGetField<string>("[folder]", out var folderName) ? folderName! : null!).Map(f => (new HeaderUpdate(f.id), f.Item2.ToDictionary(a => a.fieldId, a => a.fieldValue)));

                if (csv.TryGetField<string>(idField, out var headerId))
                {
                    // The id may be an empty string, which CreateHeaderRequest still treats as a
                    // new header.
                    folder.id = headerId;
                }

                if (csv.TryGetField<string>("[size_range]", out var sizeRange))
                {
                    // For example, "S, M, L" with [sample_size] "M" gives sizes S, M and L with
                    // only M marked as sample. Without a [sample_size] column, S is marked
                    // instead; an empty sample cell marks none.
                    var sizeRanges = sizeRange!.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
                    if (sizeRanges.Count > 0)
                    {
                        var sampleSize = csv.TryGetField<string>("[sample_size]", out var sample) ? sample! : sizeRanges.First();
                        folder.sizes.AddRange(sizeRanges.Select(size => new SizeUpdate(size, string.Equals(size, sampleSize, StringComparison.InvariantCultureIgnoreCase))));
                    }
                }

                // Splits the non-special columns in one pass, using a mode in the fourth tuple
                // item: 0 for header fields, 1 after [size], 2 after color_number or color_name.
                // In mode 2 every later column is a colorway field unless it is [size], which
                // switches to mode 1. In mode 1, a colorway-start column switches to mode 2. In
                // mode 0, a column goes to the header fields only if the schema knows it and it is
                // not already taken; otherwise it becomes a colorway field without changing mode.
                // For example, with columns name, [size], price, color_number, image, and name in
                // the schema: name is a header field, [size] and price are size fields,
                // color_number and image are colorway fields.
                var (fields, sizeCommonFields, ColorwayFields) = csv.Context.HeaderRecord
                    .Select((header, idx) => (header, idx))
                    .Where(header => !specialColumns.Contains(header.header))
                    .Aggregate((fields: new Dictionary<string, int>(), sizeCommonFields: new Dictionary<string, int>(), ColorwayFields: new Dictionary<string, int>(), 0),
                        (fields, header) =>
                        {
                            if ((fields.Item4 == 2 || statrtOfColorwayFields.Contains(header.Item1)) && !"[size]".Equals(header.Item1, StringComparison.OrdinalIgnoreCase))
                            {
                                return (fields.Item1, fields.Item2, fields.Item3.With(f => f[header.Item1] = header.Item2), 2);
                            }

                            if ((fields.Item4 == 1 || "[size]".Equals(header.Item1, StringComparison.OrdinalIgnoreCase)) && !statrtOfColorwayFields.Contains(header.Item1))
                            {
                                return (fields.Item1, fields.Item2.With(cf => cf[header.Item1] = header.Item2), fields.Item3, 1);
                            }

                            if (schema.ContainsKey(header.Item1) && !fields.Item1.ContainsKey(header.Item1))
                            {
                                return fields.With(f => f.Item1[header.Item1] = header.Item2);
                            }

                            return fields.With(f => f.Item3[header.Item1] = header.Item2);
                        },
                        fields => (fields.Item1, fields.Item2, fields.Item3));

                // Header field values come only from the first row of the group and go through the
                // schema converters. A converter can only fail by throwing.
                folder.fields.AddRange(fields.Select(column => new FieldUpdate(
                    column.Key,
                    schema[column.Key](csv.GetField(column.Value)))));

                // Each row of the group, including the first, can add one size and one colorway.
                do
                {
                    // A size is added only when some size column, [size] included, has a value in
                    // this row. Its name comes from [size] even if that column is absent from the
                    // size set.
                    if (sizeCommonFields.Count > 0 && sizeCommonFields.Values.Any(i => !string.IsNullOrEmpty(csv.GetField(i))))
                    {
                        var size = new SizeUpdate(csv.GetField("[size]"), false);
                        var properties = typeof(SizeUpdate).GetProperties();

                        foreach (var (sizeField, idx) in sizeCommonFields.Where(kv => kv.Key != "[size]"))
                        {
                            // SizeUpdate.Price --> CSV.Price
                            // everything else --> field
                            var propertyName = "UOM".Equals(sizeField, StringComparison.OrdinalIgnoreCase) ? "unitOfMeasure" : sizeField;
                            // The property lookup ignores case, so "Price" sets price. Typed
                            // conversion of the cell happens here, and a bad value such as "abc"
                            // for price throws and fails the whole header.
                            if (properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) is { } prop)
                            {
                                prop.SetValue(size, csv.GetField(prop.PropertyType, idx));
                            }
                            else
                            {
                                size.fields[propertyName] = csv.GetField(idx);
                            }
                        }

                        folder.sizes.Add(size);
                    }

                    // A colorway needs both color_number and color_name columns in the file and a
                    // value in at least one of them on this row. Its fields keep the raw cell text
                    // without schema conversion.
                    if (statrtOfColorwayFields.All(ColorwayFields.ContainsKey) && statrtOfColorwayFields.Select(f => ColorwayFields[f]).Any(i => !string.IsNullOrEmpty(csv.GetField(i))))
                    {
                        folder.colorways.Add(new ColorwayUpdate(csv.TryGetField<string>("[colorway_id]", out var id) ? id : null)
                        {
                            fields = ColorwayFields.Select(column => new FieldUpdate(column.Key, csv.GetField(column.Value))).ToList(),
                        }.With(colorway =>
                        {
                            // Missing "primary" and "secondary" fields are sent as empty strings.
                            if (colorway.fields.Find(field => field.id == "primary") == null)
                            {
                                colorway.fields.Add(new FieldUpdate("primary", ""));
                            }

                            if (colorway.fields.Find(field => field.id == "secondary") == null)
                            {
                                colorway.fields.Add(new FieldUpdate("secondary", ""));
                            }

                            ColorwayCsvRows.Add(colorway, csv.Context.Record);
                        }));
                    }
                } while (HasRecord());

                // Row copies kept for error reporting if the create/update call fails.
                folder.CsvRows.AddRange(csvRows);
                return (hasRecord, folder);
            }
            catch (Exception e)
            {
                // Reading errors are turned into a failed result so later headers can still be
                // imported.
                var message = "Error reading CSV: " + e.Message;

                // skip the remaining records of this header and go on with the next one (to import as much as possible)
                while (HasRecord())
                {
                }

                // The failed result carries all rows of this header, including those consumed
                // while skipping, so every one of them appears in the failed file.
                return (hasRecord, new Result<HeaderUpdate>(new Exception(message).With(ex => ex.Data["CsvRows"] = csvRows)));
            }
        }
    }

    /// <summary>
    /// Mutates each colorway that has a non-empty string "image" field, removing that field and
    /// returning it paired with its value. Colorways without one are left out and keep their fields
    /// unchanged.
    /// </summary>
    private static List<(ColorwayUpdate colorway, string image)> GetColorwayImages(IEnumerable<ColorwayUpdate> colorways) =>
        colorways
            .Select(colorway => new { colorway, image = colorway.fields.FirstOrDefault(field => field.id == "image") })
            .Where(a => !string.IsNullOrEmpty(a.image?.value as string))
            .Select(a => (a.colorway.With(cw => cw.fields.Remove(a.image!)), (string)a.image!.value!))
            .ToList();
    
    /// <summary>
    /// Builds a deferred upload, run later by UploadImages with the API client. The image is used
    /// as a path if that file exists; otherwise it is looked for under the CSV's Images folder. For
    /// example, "red.png" with base "/uploads/u1" becomes "/uploads/u1/Images/red.png". Failing
    /// that, an absolute non-file URL is downloaded. Every failure, thrown or not, comes back as a
    /// failed result.
    /// </summary>
    private Func<ApiClient, Task<Result<(RestResponse response, string? tempFile)>>> GetUploadColorwayImageFunc(string masterFolder, string headerId, ColorwayUpdate colorway, string image, string basePath)
    {
        return async client =>
        {
            try
            {
                var (path, isRemote) = File.Exists(image) ? (image, false) : (Path.Combine(basePath, "Images", image), true);

                // Only a file inside the CSV's own upload folder is read.
                if (File.Exists(path) && Path.GetFullPath(path).StartsWith(Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                {
                    var request = new RestRequest($"{masterFolder}/Header/{headerId}/ColorwayImage/Upload", Method.Post)
                        .AddQueryParameter("colorNumber", colorway.fields.FirstOrDefault(f => f.id == "color_number")?.value as string)
                        .AddQueryParameter("colorId", colorway.id)
                        .AddFile("file", path);

                    var restResponse = await client.ExecuteAsync(request);
                    // Only an image found under the Images folder returns its full path, which
                    // UploadImages queues for deletion. A path given directly returns null and is
                    // kept.
                    return CheckForError(restResponse).Map(r => (r, isRemote ? Path.GetFullPath(path) : null));
                }
                else if (Uri.TryCreate(image, UriKind.Absolute, out var imageUrl) && !imageUrl.IsFile)
                {
                    using var httpClient = httpClientFactory.CreateClient();
                    // The long timeout and header-only completion let large images stream into the
                    // temp file instead of failing early or buffering in the HttpClient.
                    httpClient.Timeout = TimeSpan.FromHours(4);
                    using var downloadResponse = await httpClient.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead);
                    if (downloadResponse.IsSuccessStatusCode)
                    {
                        var request = new RestRequest($"{masterFolder}/Header/{headerId}/ColorwayImage/Upload", Method.Post)
                            .AddQueryParameter("colorNumber", colorway.fields.FirstOrDefault(f => f.id == "color_number")?.value as string)
                            .AddQueryParameter("colorId", colorway.id);

                        var tempFile = Path.GetTempFileName();
                        try
                        {
                            using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await downloadResponse.Content.CopyToAsync(fileStream);
                            }

                            // The upload file name comes from the URL path, not from the temp
                            // file.
                            request.AddFile("file", File.ReadAllBytes(tempFile), Path.GetFileName(imageUrl.LocalPath));
                            var restResponse = await client.ExecuteAsync(request);
                            return CheckForError(restResponse).Map(r => (r, (string?)null));
                        }
                        finally
                        {
                            try
                            {
                                // Runs on success and failure alike; a file that cannot be deleted
                                // is ignored.
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        // Non-success download statuses are reported with code and reason, with no
                        // upload attempted.
                        return new Exception($"Colorway image url error: {(int)downloadResponse.StatusCode} {downloadResponse.ReasonPhrase}");
                    }
                }
                else
                {
                    return new Exception("Colorway image not found");
                }
            }
            catch (Exception e)
            {
                return e;
            }
        };
    }
    
    /// <summary>
    /// Used for the folder list and folder schemas: an error response becomes an exception instead
    /// of a result.
    /// </summary>
    private static RestResponse ThrowIfErrorResponse(RestResponse response)
    {
        var (isError, message) = CheckIsErrorResponse(response);
        if (isError)
        {
            throw new Exception(message);
        }

        return response;
    }

    /// <summary>
    /// Any status other than 200 counts as an error, including other 2xx codes, and the message
    /// prefers one found in the body. A 200 response is still an error if its JSON body has a
    /// boolean "error" set to true, or has ExceptionMessage or Message. An empty or non-JSON body
    /// counts as success.
    /// </summary>
    private static (bool isError, string? message) CheckIsErrorResponse(RestResponse response)
    {
        if (!response.IsSuccessful || response.StatusCode != HttpStatusCode.OK)
        {
            return (true, ReadContentError().Message ?? response.StatusDescription ?? response.ErrorMessage);
        }

        return ReadContentError();

        (bool error, string? Message) ReadContentError()
        {
            try
            {
                if (!string.IsNullOrEmpty(response.Content) && JToken.Parse(response.Content!) is JObject obj)
                {
                    return obj["error"]?.Type == JTokenType.Boolean
                        ? ((bool)obj["error"]!, obj["message"]?.ToString())
                        : (obj["ExceptionMessage"] ?? obj["Message"]) != null
                            ? (true, (obj["ExceptionMessage"] ?? obj["Message"])!.ToString())
                            : (false, null);
                }
            }
            catch (JsonReaderException)
            {
                return (false, null);
            }

            return (false, null);
        }
    }
    
    /// <summary>
    /// Carries one pending image upload. Deconstruct allows the tuple-style foreach in
    /// UploadImages, and the implicit conversions let it be built from a plain tuple.
    /// </summary>
    private struct UploadColorwayParam
    {
        public ColorwayUpdate Colorway;
        public string HeaderId;
        public Func<ApiClient, Task<Result<(RestResponse, string?)>>> UploadImage;

        public UploadColorwayParam(ColorwayUpdate Colorway, string HeaderId, Func<ApiClient, Task<Result<(RestResponse, string?)>>> UploadImage)
        {
            this.Colorway = Colorway;
            this.HeaderId = HeaderId;
            this.UploadImage = UploadImage;
        }

        public override bool Equals(object? obj)
        {
            return obj is UploadColorwayParam other &&
                   EqualityComparer<ColorwayUpdate>.Default.Equals(Colorway, other.Colorway) &&
                   HeaderId == other.HeaderId &&
                   EqualityComparer<Func<ApiClient, Task<Result<(RestResponse, string?)>>>>.Default.Equals(UploadImage, other.UploadImage);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Colorway, HeaderId, UploadImage);
        }

        public void Deconstruct(out ColorwayUpdate colorway, out string headerId, out Func<ApiClient, Task<Result<(RestResponse, string?)>>> uploadImage)
        {
            colorway = Colorway;
            headerId = HeaderId;
            uploadImage = UploadImage;
        }

        public static implicit operator (ColorwayUpdate, string, Func<ApiClient, Task<Result<(RestResponse, string?)>>>)(UploadColorwayParam value)
        {
            return (value.Colorway, value.HeaderId, value.UploadImage);
        }

        public static implicit operator UploadColorwayParam((ColorwayUpdate, string, Func<ApiClient, Task<Result<(RestResponse, string?)>>>) value)
        {
            return new UploadColorwayParam(value.Item1, value.Item2, value.Item3);
        }
    }
    
    /// <summary>
    /// Real booleans such as "true" or " False " parse directly. Any other text is true only for
    /// "Yes" or "1", ignoring case; "no", empty and null give false.
    /// </summary>
    private static object? ProcessSpecialValues(string? value)
    {
        value = value?.Trim();
        return string.IsNullOrEmpty(value) || !bool.TryParse(value, out var boolValue)
            ? new[] { "Yes", "1" }.Contains(value, StringComparer.InvariantCultureIgnoreCase)
            : boolValue;
    }

    private static object? AsIs(string? value) => value;

    /// <summary>
    /// Wraps an error response as a failed result, including the transport exception text if there
    /// was one.
    /// </summary>
    private static Result<RestResponse> CheckForError(RestResponse restResponse)
    {
        var (isError, message) = CheckIsErrorResponse(restResponse);
        return isError ? new Exception($"Error uploading colorway image: {restResponse.ErrorException} {message}") : restResponse.ToResult();
    }
    
    /// <summary>
    /// Writes failed rows as a CSV beside the source file. The file is created only on the first
    /// error, so HasErrors also means "a failed file exists". Each instance writes one header line,
    /// copied from the input with the id and [ErrorMessage] columns appended when missing.
    /// </summary>
    private class CsvLog(CsvReader csv, string filename, string idField) : IDisposable
    {
        public bool HasErrors => csvWriter is not null;

        private StreamWriter? streamWriter;
        private CsvWriter? csvWriter;
        public void WriteError(Exception ex)
        {
            if (csvWriter is null)
            {
                csvWriter = new CsvWriter(streamWriter = new StreamWriter(filename), CultureInfo.InvariantCulture);
                Headers = new string[csv.Context.HeaderRecord.Length];
                Array.Copy(csv.Context.HeaderRecord, Headers, csv.Context.HeaderRecord.Length);

                IdFieldIdx = AddOrGetHeader(ref Headers, idField);
                ErrorMessageIdx = AddOrGetHeader(ref Headers, "[ErrorMessage]");

                foreach (var header in Headers)
                {
                    csvWriter.WriteField(header);
                }

                // The header line was written by hand above, so it is marked as written.
                csvWriter.Context.HasHeaderBeenWritten = true;
                csvWriter.NextRecord();
            }

            // An aggregate holding its own CsvRows is logged as a single error; otherwise each
            // inner error writes its own rows and message.
            if (ex is AggregateException ae && !ae.Data.Contains("CsvRows"))
            {
                foreach (var innerExc in ae.InnerExceptions)
                {
                    WriteErrorRows(innerExc);
                }
            }
            else
            {
                WriteErrorRows(ex);
            }
        }

        /// <summary>
        /// Errors without CsvRows write nothing here. In each row, the error column gets the
        /// message, and the id column gets a HeaderId from the error when present. As a result, the
        /// header created before an image failed is updated rather than created again on re-import.
        /// Other cells are copied from the row, with null for columns past its end.
        /// </summary>
        private void WriteErrorRows(Exception? ex)
        {
            if ((ex?.Data["CsvRows"] as List<string[]>)?.ToList() is { } errRows)
            {
                foreach (var errorRow in errRows)
                {
                    for (var i = 0; i < Headers!.Length; i++)
                    {
                        csvWriter!.WriteField(i == ErrorMessageIdx
                            ? ex!.Message
                            : i == IdFieldIdx && ex!.Data.Contains("HeaderId")
                                ? ex.Data["HeaderId"]
                                : errorRow.ElementAtOrDefault(i));
                    }

                    csvWriter!.NextRecord();
                }
            }
        }

        private int? ErrorMessageIdx = null;
        private int? IdFieldIdx = null;
        private string[]? Headers = null;
        /// <summary>
        /// Case-sensitive lookup. For example, with input columns [folder] and name, "[style_id]"
        /// is appended at index 2 and "[ErrorMessage]" at 3.
        /// </summary>
        private int AddOrGetHeader(ref string[] headers, string headerName)
        {
            var idx = Array.IndexOf(headers, headerName);
            if (idx >= 0)
            {
                return idx;
            }

            Array.Resize(ref headers, headers.Length + 1);
            headers[^1] = headerName;
            return headers.Length - 1;
        }

        public void Dispose()
        {
            // The CsvWriter is disposed before the StreamWriter it writes to.
            csvWriter?.Dispose();
            streamWriter?.Dispose();
        }
    }
    
    /// <summary>
    /// Property names are lower-case because fields, colorways and sizes are serialized as the
    /// request body. CsvRows only feeds error reporting.
    /// </summary>
    private class HeaderUpdate(string folder_id)
    {
        public string? id { get; set; }
        public string folder_id { get; set; } = folder_id;

        public List<FieldUpdate> fields { get; } = [];
        public List<ColorwayUpdate> colorways { get; } = [];
        public List<SizeUpdate> sizes { get; } = [];
        public List<string[]> CsvRows { get; } = [];
    }

    /// <summary>
    /// A null id marks a colorway the server has not created yet.
    /// </summary>
    private class ColorwayUpdate(string? id)
    {
        public string? id { get; } = id;
        public List<FieldUpdate> fields { get; set; } = [];
    }

    /// <summary>
    /// Value is either raw cell text or the output of a schema converter, such as a bool.
    /// </summary>
    private class FieldUpdate(string id, object? value)
    {
        public string id { get; } = id;
        public object? value { get; } = value;
        public override string ToString() => $"{id}: {value}";
    }

    /// <summary>
    /// Named properties are filled by matching size columns; any other size column lands in fields.
    /// ToString brackets the sample size.
    /// </summary>
    private class SizeUpdate(string name, bool isSampleSize)
    {
        public string name { get; set; } = name;
        public bool isSampleSize { get; set; } = isSampleSize;
        public decimal? price { get; set; }
        public string? currency { get; set; }
        public string? unitOfMeasure { get; set; }
        public string? comments { get; set; }
        public Dictionary<string, object?> fields { get; } = new();

        public override string ToString() => isSampleSize ? $"[{name}]" : name;
    }
}
