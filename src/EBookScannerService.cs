/*
 * Scans the configured eBook folders in the background, reads metadata from PDF, EPUB and CBZ/CBR
 * files, assigns each book a genre and a cover, and stores it in the eBooks database.
 * StartScanAsync lets one scan run at a time by setting an atomic flag, then hands off to
 * ScanEBooksAsync. ScanEBooksAsync collects the matching file paths, removes duplicates and
 * processes them with bounded parallelism. Each file goes through ProcessEBookFileAsync in its own
 * DI scope. There, an unchanged file only gets a missing genre or cover filled in, while a new or
 * modified file is re-read by the format-specific metadata readers. Genre comes from a keyword
 * table first and from an Open Library subject lookup second. Covers are saved as JPEGs under
 * assets/ebookcovers and named by book id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NexusM.Data;
using NexusM.Models;
using VersOne.Epub;
using PdfSharpCore.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using System.IO.Compression;
using SharpCompress.Archives;
using System.Text.Json;

namespace NexusM.Services
{
    public class EBookScannerService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ConfigService _configService;
        private readonly ILogger<EBookScannerService> _logger;
        /// <summary>
        /// 0 means idle and 1 means a scan is running. It is changed only through Interlocked, so
        /// two callers racing into StartScanAsync cannot both start a scan.
        /// </summary>
        private int _scanningFlag;
        public bool IsScanning => _scanningFlag == 1;
        public EBookScanProgress CurrentProgress => _currentProgress;
        /// <summary>
        /// Replaced with a fresh object at the start of every scan. Workers bump its counters with
        /// Interlocked on its fields, so readers of CurrentProgress see live totals for the current
        /// run.
        /// </summary>
        private EBookScanProgress _currentProgress = new();
        /// <summary>
        /// Paths currently being processed, compared case-insensitively; a worker that finds its
        /// path already present returns at once instead of handling the same file twice.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _processingPaths = new(StringComparer.OrdinalIgnoreCase);

        public EBookScannerService(IServiceProvider serviceProvider, ConfigService configService, ILogger<EBookScannerService> logger)
        {
            _serviceProvider = serviceProvider;
            _configService = configService;
            _logger = logger;
        }

        /// <summary>
        /// Returns the Task of the whole background scan, so a caller may await completion. A call
        /// made while a scan is running gets an already-completed task and starts nothing.
        /// </summary>
        public Task StartScanAsync()
        {
            // Atomically flips the flag from 0 to 1; any result other than 0 means another scan
            // already owns it.
            if (Interlocked.CompareExchange(ref _scanningFlag, 1, 0) != 0)
            {
                _logger.LogWarning("eBooks scan already in progress, ignoring request.");
                return Task.CompletedTask;
            }

            try
            {
                // Runs the scan on the thread pool; from here on, ScanEBooksAsync is responsible
                // for clearing the flag when it ends.
                return Task.Run(async () =>
                {
                    await ScanEBooksAsync();
                });
            }
            catch
            {
                // Reached only if scheduling the task itself throws; resetting the flag keeps
                // later scan requests from being refused forever.
                Interlocked.Exchange(ref _scanningFlag, 0);
                throw;
            }
        }

        private async Task ScanEBooksAsync()
        {
            // Status and StartTime are set before any folder is read, so a caller polling
            // CurrentProgress sees "scanning" right away.
            _currentProgress = new EBookScanProgress { Status = "scanning", StartTime = DateTime.UtcNow };

            var folders = _configService.Config.Library.GetEBooksFolderList();
            // Entries are lower-cased and compared with Path.GetExtension output, which includes
            // the leading dot. An entry must therefore be written like ".pdf" to match anything.
            var extensions = _configService.Config.Library.GetEBookExtensionList()
                .Select(e => e.ToLowerInvariant())
                .ToHashSet();

            if (folders.Count == 0)
            {
                _logger.LogWarning("No eBooks folders configured. Edit NexusM.conf [Library] EBooksFolders.");
                _currentProgress.Status = "completed";
                _currentProgress.Message = "No eBooks folders configured";
                // This early return skips the finally block below, so the flag has to be cleared
                // here by hand.
                Interlocked.Exchange(ref _scanningFlag, 0);
                return;
            }

            _logger.LogInformation("Starting eBooks scan. Folders: {Count}, Extensions: {Ext}",
                folders.Count, string.Join(", ", extensions));

            try
            {
                var allFiles = new List<string>();

                foreach (var folder in folders)
                {
                    // A missing folder is logged and skipped, so one bad path does not stop the
                    // other folders from being scanned.
                    if (!Directory.Exists(folder))
                    {
                        _logger.LogWarning("eBooks folder not found: {Folder}", folder);
                        continue;
                    }

                    try
                    {
                        // Recursive and lazy: the directory walk actually runs inside AddRange,
                        // which is why it sits inside this try.
                        var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                            .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
                        allFiles.AddRange(files);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error enumerating folder: {Folder}", folder);
                    }
                }

                // Overlapping roots such as /books and /books/pdf would list the same file twice;
                // normalising to full paths and removing case-insensitive duplicates keeps one
                // copy.
                allFiles = allFiles.Select(f => Path.GetFullPath(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                _currentProgress.TotalFiles = allFiles.Count;
                _logger.LogInformation("Found {Count} eBook files to process", allFiles.Count);

                // A ScanThreads value of 0 or below is raised to 1, so at least one file is always
                // processed at a time.
                var maxThreads = Math.Max(1, _configService.Config.Library.ScanThreads);
                var semaphore = new SemaphoreSlim(maxThreads);
                // One task is created per file up front, but the semaphore lets only maxThreads of
                // them into ProcessEBookFileAsync at once. With 500 files and 4 threads, 4 run
                // while 496 wait.
                await Task.WhenAll(allFiles.Select(async filePath =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        await ProcessEBookFileAsync(filePath, folders);
                        // Counted after every return from ProcessEBookFileAsync, which catches its
                        // own exceptions. Skipped, unchanged and failed files therefore all count
                        // as processed.
                        Interlocked.Increment(ref _currentProgress._processedFiles);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));

                _currentProgress.Status = "completed";
                // The message sums only new, updated and error counts. Unchanged files show up in
                // the processed count alone.
                _currentProgress.Message = $"Scan complete. {_currentProgress.NewBooks} new, {_currentProgress.UpdatedBooks} updated, {_currentProgress.ErrorCount} errors.";
                _logger.LogInformation(_currentProgress.Message);
            }
            catch (Exception ex)
            {
                _currentProgress.Status = "failed";
                _currentProgress.Message = ex.Message;
                _logger.LogError(ex, "eBooks scan failed");
            }
            finally
            {
                Interlocked.Exchange(ref _scanningFlag, 0);
            }
        }

        /// <summary>
        /// A failure here is logged and counted in ErrorCount rather than thrown, so one bad file
        /// never aborts the whole scan.
        /// </summary>
        private async Task ProcessEBookFileAsync(string filePath, List<string> rootFolders)
        {
            try
            {
                filePath = Path.GetFullPath(filePath);

                // Guards against a second worker handling the same file at the same moment. The
                // later arrival just returns.
                if (!_processingPaths.TryAdd(filePath, 0)) return;

                // Each call gets its own scope and DbContext, because files are processed in
                // parallel.
                using var scope = _serviceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<EBooksDbContext>();

                var fileInfo = new FileInfo(filePath);
                var normalizedPath = filePath.ToLowerInvariant();

                // Matched case-insensitively by lower-casing both sides, while new rows keep the
                // path's original casing.
                var existing = await db.EBooks
                    .FirstOrDefaultAsync(e => e.FilePath.ToLower() == normalizedPath);

                // The stored timestamp must equal the file's UTC write time exactly. Any
                // difference, even in sub-second precision, sends the file through full
                // re-extraction below.
                if (existing != null && existing.LastModified == fileInfo.LastWriteTimeUtc)
                {
                    // File unchanged: fill in missing fields/cover only
                    bool needsGenre = string.IsNullOrEmpty(existing.Category) || !_knownGenres.Contains(existing.Category);
                    // Every value ClassifyGenreAsync can return is in _knownGenres, so a genre
                    // assigned by this code is not looked up again. A missing cover, however, is
                    // retried on every scan until extraction succeeds.
                    bool needsCover = string.IsNullOrEmpty(existing.CoverImage);
                    if (needsGenre || needsCover)
                    {
                        if (needsGenre) existing.Category = await ClassifyGenreAsync(existing.Title, existing.Author, existing.Subject, existing.Format);
                        if (needsCover)
                        {
                            var newCover = await GenerateEBookCoverAsync(filePath, existing.Id, existing.Format);
                            if (newCover != null) existing.CoverImage = newCover;
                        }
                        db.EBooks.Update(existing);
                        await db.SaveChangesAsync();
                    }
                    // Touched-up unchanged files are not counted as updated.
                    return;
                }

                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                // The upper-cased format, such as "PDF", "EPUB", "CBZ" or "CBR", is what
                // GenerateEBookCoverAsync and ClassifyGenreAsync compare against. Any other
                // extension gets metadata from the file name only and no cover.
                var format = ext.TrimStart('.').ToUpperInvariant();
                // Defaults survive if a reader fails or finds nothing, because the readers assign
                // through ref only when they have a non-empty value.
                string title = Path.GetFileNameWithoutExtension(filePath);
                string author = "";
                int pageCount = 0;
                string? publisher = null, language = null, isbn = null, description = null, subject = null;

                // Extract metadata based on format
                if (ext == ".pdf")
                {
                    ReadPdfMetadata(filePath, ref title, ref author, ref pageCount, ref publisher, ref language, ref subject);
                }
                else if (ext == ".epub")
                {
                    ReadEpubMetadata(filePath, ref title, ref author, ref publisher, ref language, ref isbn, ref description, ref subject);
                }
                else if (ext == ".cbz" || ext == ".cbr")
                {
                    ReadComicMetadata(filePath, ext, ref pageCount);
                }

                // Classified after metadata extraction, so an embedded title, author or subject
                // takes part in the keyword match.
                var category = await ClassifyGenreAsync(title, author, subject, format);

                if (existing != null)
                {
                    existing.FileName = Path.GetFileName(filePath);
                    existing.Title = title;
                    existing.Author = author;
                    existing.Format = format;
                    existing.FileSize = fileInfo.Length;
                    existing.PageCount = pageCount;
                    existing.Category = category;
                    existing.LastModified = fileInfo.LastWriteTimeUtc;
                    existing.Publisher = publisher;
                    existing.Language = language;
                    existing.ISBN = isbn;
                    existing.Description = description;
                    existing.Subject = subject;

                    // Generate cover if missing
                    if (string.IsNullOrEmpty(existing.CoverImage))
                    {
                        var newCover = await GenerateEBookCoverAsync(filePath, existing.Id, format);
                        if (newCover != null)
                            existing.CoverImage = newCover;
                    }

                    db.EBooks.Update(existing);
                    await db.SaveChangesAsync();
                    Interlocked.Increment(ref _currentProgress._updatedBooks);
                }
                else
                {
                    // The first save inserts the row without a cover, because the cover file name
                    // needs the database-generated Id, which is only known after SaveChangesAsync.
                    var eBook = new EBook
                    {
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        Title = title,
                        Author = author,
                        Format = format,
                        FileSize = fileInfo.Length,
                        PageCount = pageCount,
                        Category = category,
                        DateAdded = DateTime.UtcNow,
                        LastModified = fileInfo.LastWriteTimeUtc,
                        Publisher = publisher,
                        Language = language,
                        ISBN = isbn,
                        Description = description,
                        Subject = subject
                    };

                    db.EBooks.Add(eBook);
                    try
                    {
                        await db.SaveChangesAsync();
                    }
                    catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.Sqlite.SqliteException { SqliteExtendedErrorCode: 2067 })
                    {
                        // Concurrent duplicate insert (UNIQUE violation) — another file with same path
                        // was saved first. Any other failure reaches the outer catch and counts as an error.
                        _logger.LogDebug("Skipping duplicate eBook: {File}", filePath);
                        // A duplicate is neither counted as new nor as an error.
                        return;
                    }

                    // Generate cover image
                    var coverPath = await GenerateEBookCoverAsync(filePath, eBook.Id, format);
                    if (coverPath != null)
                    {
                        eBook.CoverImage = coverPath;
                        db.EBooks.Update(eBook);
                        await db.SaveChangesAsync();
                    }

                    Interlocked.Increment(ref _currentProgress._newBooks);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing eBook: {File}", filePath);
                Interlocked.Increment(ref _currentProgress._errorCount);
            }
            finally
            {
                _processingPaths.TryRemove(filePath, out _);
            }
        }

        /// <summary>
        /// Returns the cover's file name, not its full path, or null when the format has no cover
        /// support or extraction fails. Exceptions are logged as warnings and never escape.
        /// </summary>
        private async Task<string?> GenerateEBookCoverAsync(string filePath, int ebookId, string format)
        {
            try
            {
                var coversDir = Path.Combine(AppContext.BaseDirectory, "assets", "ebookcovers");
                if (!Directory.Exists(coversDir))
                {
                    // CreateDirectory is harmless if another worker created the folder in between.
                    Directory.CreateDirectory(coversDir);
                }

                if (format == "EPUB")
                {
                    var coverFilename = $"epub_cover_{ebookId}.jpg";
                    var coverPath = Path.Combine(coversDir, coverFilename);

                    // An existing file with this id-based name is reused as is, without checking
                    // that it came from the same book file.
                    if (File.Exists(coverPath))
                    {
                        return coverFilename; // Already generated
                    }

                    return ExtractEpubCover(filePath, coverPath, coverFilename);
                }
                else if (format == "PDF")
                {
                    var coverFilename = $"pdf_preview_{ebookId}.jpg";
                    var coverPath = Path.Combine(coversDir, coverFilename);

                    if (File.Exists(coverPath))
                    {
                        return coverFilename;
                    }

                    // Skip PDF cover rendering for files larger than 200MB
                    // Rendering bitmaps for massive PDFs risks killing the process with an OutOfMemoryException
                    var pdfFile = new FileInfo(filePath);
                    // The limit is 200 × 1024 × 1024 = 209,715,200 bytes; a 250 MB PDF returns
                    // null and is tried again on each later scan.
                    if (pdfFile.Length > 200 * 1024 * 1024)
                    {
                        _logger.LogDebug("Skipping PDF cover for large file: {File} ({Size}MB)", filePath, pdfFile.Length / 1024 / 1024);
                        return null;
                    }

                    return await RenderPdfCover(filePath, coverPath, coverFilename);
                }
                else if (format == "CBZ" || format == "CBR")
                {
                    var coverFilename = $"comic_cover_{ebookId}.jpg";
                    var coverPath = Path.Combine(coversDir, coverFilename);

                    if (File.Exists(coverPath))
                    {
                        return coverFilename;
                    }

                    return await ExtractComicCover(filePath, format, coverPath, coverFilename);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to generate cover for eBook {Id}: {Error}", ebookId, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Synchronous: opens the EPUB, reads its embedded cover and writes a resized JPEG at
        /// quality 90. A book with no cover image returns null.
        /// </summary>
        private string? ExtractEpubCover(string filePath, string coverPath, string coverFilename)
        {
            try
            {
                using var book = EpubReader.OpenBook(filePath);
                var coverBytes = book.ReadCover();

                if (coverBytes == null || coverBytes.Length == 0)
                {
                    _logger.LogDebug("No cover image found in EPUB: {File}", filePath);
                    return null;
                }

                using var image = Image.Load(coverBytes);
                // Max mode fits the image inside 400×600 and keeps its aspect ratio. A 1200×1600
                // cover scales by min(400/1200, 600/1600) = 0.333 to 400×533.
                image.Mutate(x => x.Resize(new ResizeOptions
                {
                    Size = new Size(400, 600),
                    Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max
                }));

                var encoder = new JpegEncoder { Quality = 90 };
                image.Save(coverPath, encoder);

                return coverFilename;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Failed to extract EPUB cover from {File}: {Error}", filePath, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Static, so PDF rendering is serialised across all workers and all instances of this
        /// service, whatever ScanThreads is set to.
        /// </summary>
        private static readonly SemaphoreSlim _pdfRenderLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Renders the first page (index 0) at 150 DPI to an in-memory PNG, then resizes it and
        /// saves it as a quality-85 JPEG. An A4 page at 150 DPI is about 1240×1754, which shrinks
        /// to roughly 400×566.
        /// </summary>
        private async Task<string?> RenderPdfCover(string filePath, string coverPath, string coverFilename)
        {
            await _pdfRenderLock.WaitAsync();
            try
            {
                using var fileStream = File.OpenRead(filePath);
                var options = new PDFtoImage.RenderOptions { Dpi = 150 };

                using (var pngStream = new MemoryStream())
                {
                    PDFtoImage.Conversion.SavePng(pngStream, fileStream, 0, false, null, options);
                    // The PNG stream is rewound before decoding, since writing left its position
                    // at the end.
                    pngStream.Position = 0;

                    using var image = Image.Load(pngStream);
                    image.Mutate(x => x.Resize(new ResizeOptions
                    {
                        Size = new Size(400, 600),
                        Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max
                    }));

                    var encoder = new JpegEncoder { Quality = 85 };
                    image.Save(coverPath, encoder);
                }
                return coverFilename;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Failed to render PDF cover from {File}: {Error}", filePath, ex.Message);
                return null;
            }
            finally
            {
                // Released in finally, so a failed render never leaves other workers blocked.
                _pdfRenderLock.Release();
            }
        }

        /// <summary>
        /// Opened in InformationOnly mode to read the page count and the document info fields.
        /// Title, author and subject are overwritten only when non-blank, and a read failure leaves
        /// every ref value as the caller passed it.
        /// </summary>
        private void ReadPdfMetadata(string filePath, ref string title, ref string author, ref int pageCount, ref string? publisher, ref string? language, ref string? subject)
        {
            try
            {
                using var document = PdfReader.Open(filePath, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.InformationOnly);
                pageCount = document.PageCount;

                if (!string.IsNullOrWhiteSpace(document.Info?.Title))
                    title = document.Info.Title.Trim();
                if (!string.IsNullOrWhiteSpace(document.Info?.Author))
                    author = document.Info.Author.Trim();
                if (!string.IsNullOrWhiteSpace(document.Info?.Subject))
                    subject = document.Info.Subject.Trim();
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Could not read PDF metadata from {File}: {Error}", filePath, ex.Message);
            }
        }

        /// <summary>
        /// Takes the title and description when they are non-blank, and joins a non-empty author
        /// list with ", ". For example, two authors become "A, B". A failure is logged at debug
        /// level and the defaults stay.
        /// </summary>
        private void ReadEpubMetadata(string filePath, ref string title, ref string author, ref string? publisher, ref string? language, ref string? isbn, ref string? description, ref string? subject)
        {
            try
            {
                using var book = EpubReader.OpenBook(filePath);

                if (!string.IsNullOrWhiteSpace(book.Title))
                    title = book.Title.Trim();

                if (book.AuthorList != null && book.AuthorList.Count > 0)
                    author = string.Join(", ", book.AuthorList);

                if (!string.IsNullOrWhiteSpace(book.Description))
                    description = book.Description.Trim();
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Could not read EPUB metadata from {File}: {Error}", filePath, ex.Message);
            }
        }

        /// <summary>
        /// The page count is the number of image entries, judged by extension through _imageExts.
        /// Other files in the archive, such as metadata text files, are not counted.
        /// </summary>
        private void ReadComicMetadata(string filePath, string ext, ref int pageCount)
        {
            try
            {
                if (ext == ".cbz")
                {
                    using var archive = ZipFile.OpenRead(filePath);
                    // Zip directory entries have an empty Name and so no extension, which keeps
                    // them out of the count without an explicit directory test.
                    pageCount = archive.Entries.Count(e =>
                        _imageExts.Contains(Path.GetExtension(e.Name)));
                }
                else if (ext == ".cbr")
                {
                    // SharpCompress detects the archive type from the file's contents, and its
                    // entries expose IsDirectory and Key instead of Name.
                    using var archive = ArchiveFactory.OpenArchive(new FileInfo(filePath));
                    pageCount = archive.Entries.Count(e =>
                        !e.IsDirectory && _imageExts.Contains(Path.GetExtension(e.Key ?? "")));
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Could not read comic metadata from {File}: {Error}", filePath, ex.Message);
            }
        }

        /// <summary>
        /// Takes the image entry whose path sorts first, decodes it and saves a 400×600-bounded
        /// JPEG at quality 85. An archive without images returns null.
        /// </summary>
        private async Task<string?> ExtractComicCover(string filePath, string format, string coverPath, string coverFilename)
        {
            try
            {
                byte[]? imageBytes = null;
                
                if (format == "CBZ")
                {
                    using var zip = ZipFile.OpenRead(filePath);
                    var firstImage = zip.Entries
                            .Where(e => _imageExts.Contains(Path.GetExtension(e.Name)))
                            .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault();

                    if (firstImage == null)
                    {
                        return null;
                    }

                    using var stream = firstImage.Open();
                    using var ms = new MemoryStream();
                    // The entry is copied into memory so it can be decoded after the archive
                    // stream is done.
                    await stream.CopyToAsync(ms);
                    imageBytes = ms.ToArray();
                }
                else if (format == "CBR")
                {
                    using var archive = ArchiveFactory.OpenArchive(new FileInfo(filePath));
                    var firstImage = archive.Entries
                            .Where(e => !e.IsDirectory && _imageExts.Contains(Path.GetExtension(e.Key ?? "")))
                            .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault();

                    if (firstImage == null)
                    {
                        return null;
                    }

                    using var stream = firstImage.OpenEntryStream();
                    using var ms = new MemoryStream();
                    await stream.CopyToAsync(ms);
                    imageBytes = ms.ToArray();
                }

                if (imageBytes == null || imageBytes.Length == 0)
                {
                    return null;
                }

                using var image = Image.Load(imageBytes);
                image.Mutate(x => x.Resize(new ResizeOptions
                {
                    Size = new Size(400, 600),
                    Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max
                }));

                var encoder = new JpegEncoder { Quality = 85 };
                // Encoding and writing are moved to the thread pool; the image is still disposed
                // only after that completes, because of the await.
                await Task.Run(() => image.Save(coverPath, encoder));

                return coverFilename;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Failed to extract comic cover from {File}: {Error}", filePath, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// CBZ and CBR files always become "Comics &amp; Manga" with no lookup. Other files try the
        /// keyword table first, then Open Library, and fall back to "General". A lookup failure is
        /// logged and also yields "General".
        /// </summary>
        private async Task<string> ClassifyGenreAsync(string title, string author, string? subject, string format = "")
        {
            if (format == "CBZ" || format == "CBR") return "Comics & Manga";

            // Title, author and subject are joined with spaces, so a keyword that ends in a space
            // can also match a word that ends the title. "Learning Python" with author "Smith"
            // gives "Learning Python Smith ", which hits "python".
            var metaText = string.Join(" ", new[] { title, author, subject ?? "" });

            // Step 1: keyword match — zero I/O
            var result = ClassifyByKeywords(metaText);
            if (result != "General") return result;

            // Step 2: Open Library one-call lookup by title (genres are subject terms)
            if (title.Length >= 4)
            {
                try
                {
                    var olGenre = await TryOpenLibraryGenreAsync(title);
                    if (olGenre != null) return olGenre;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Open Library lookup failed for '{Title}': {Err}", title, ex.Message);
                }
            }

            return "General";
        }

        /// <summary>
        /// Shared by all instances. The 6-second timeout turns a slow reply into an exception,
        /// which ClassifyGenreAsync catches.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            DefaultRequestHeaders = { { "User-Agent", "NexusM Media Server/1.0" } },
            Timeout = TimeSpan.FromSeconds(6)
        };
        /// <summary>
        /// Allows one Open Library request at a time. Together with the 400 ms delay inside it, 100
        /// titles needing lookup take at least 40 seconds.
        /// </summary>
        private static readonly SemaphoreSlim _genreSemaphore = new SemaphoreSlim(1, 1);

        private async Task<string?> TryOpenLibraryGenreAsync(string title)
        {
            await _genreSemaphore.WaitAsync();
            try
            {
                // The delay runs while the semaphore is held, which spaces successive requests at
                // least 400 ms apart.
                await Task.Delay(400);

                var searchTitle = Uri.EscapeDataString(title);
                var searchJson = await _httpClient.GetStringAsync(
                    $"{_configService.Config.Metadata.OpenLibraryUrl}/search.json?title={searchTitle}&limit=1&fields=subject_facet");

                using var searchDoc = JsonDocument.Parse(searchJson);
                // GetProperty throws if "docs" is missing; the exception reaches
                // ClassifyGenreAsync, which logs it and returns "General".
                var docs = searchDoc.RootElement.GetProperty("docs");
                if (docs.GetArrayLength() == 0) return null;

                var subjects = new List<string>();
                if (docs[0].TryGetProperty("subject_facet", out var facet))
                    foreach (var s in facet.EnumerateArray())
                    {
                        var str = s.GetString();
                        if (str != null) subjects.Add(str);
                    }

                // A match with no subjects returns null, so the caller falls back to "General".
                return subjects.Count > 0 ? MapOLSubjectsToGenre(subjects) : null;
            }
            finally
            {
                _genreSemaphore.Release();
            }
        }

        /// <summary>
        /// Goes through the subjects in order, and for each one tests the categories in fixed
        /// order. The first hit decides. For ["Fiction", "History"], "fiction" matches Literature
        /// &amp; Fiction before "History" is ever examined. Returns null when no subject matches.
        /// </summary>
        private static string? MapOLSubjectsToGenre(IEnumerable<string> subjects)
        {
            foreach (var raw in subjects)
            {
                var s = raw.ToLowerInvariant();
                if (s.Contains("computer") || s.Contains("programming") || s.Contains("software") ||
                    s.Contains("internet") || s.Contains("network") || s.Contains("operating system") ||
                    s.Contains("cybersecurity") || s.Contains("database") || s.Contains("electronic"))
                    return "Information Technology";
                if (s.Contains("medicine") || s.Contains("medical") || s.Contains("health") ||
                    s.Contains("nursing") || s.Contains("anatomy") || s.Contains("pharmacology") ||
                    s.Contains("physiology") || s.Contains("clinical"))
                    return "Medicine & Health";
                if (s.Contains("physics") || s.Contains("chemistry") || s.Contains("biology") ||
                    s.Contains("astronomy") || s.Contains("mathematics") || s.Contains("genetics") ||
                    s.Contains("ecology") || s.Contains("geology") || s.Contains("neuroscience"))
                    return "Science";
                if (s.Contains("history") || s.Contains("historical") || s.Contains("civilization") ||
                    s.Contains("ancient") || s.Contains("medieval") || s.Contains("archaeology"))
                    return "History";
                if (s.Contains("business") || s.Contains("finance") || s.Contains("economics") ||
                    s.Contains("investment") || s.Contains("marketing") || s.Contains("management") ||
                    s.Contains("entrepreneurship") || s.Contains("accounting"))
                    return "Business & Finance";
                if (s.Contains("self-help") || s.Contains("personal development") ||
                    s.Contains("motivation") || s.Contains("psychology") || s.Contains("cognitive"))
                    return "Self-Help & Psychology";
                if (s.Contains("philosophy") || s.Contains("religion") || s.Contains("spirituality") ||
                    s.Contains("theology") || s.Contains("ethics"))
                    return "Religion & Philosophy";
                if (s.Contains("law") || s.Contains("legal") || s.Contains("politics") ||
                    s.Contains("government") || s.Contains("constitution"))
                    return "Law & Politics";
                if (s.Contains("art") || s.Contains("design") || s.Contains("photography") ||
                    s.Contains("architecture") || s.Contains("illustration"))
                    return "Art & Design";
                if (s.Contains("music") || s.Contains("guitar") || s.Contains("piano") ||
                    s.Contains("composition") || s.Contains("jazz"))
                    return "Music";
                if (s.Contains("cooking") || s.Contains("food") || s.Contains("recipe") ||
                    s.Contains("cuisine") || s.Contains("baking"))
                    return "Cooking & Food";
                if (s.Contains("travel") || s.Contains("geography") || s.Contains("tourism"))
                    return "Travel & Geography";
                if (s.Contains("comic") || s.Contains("manga") || s.Contains("graphic novel"))
                    return "Comics & Manga";
                if (s.Contains("fiction") || s.Contains("novel") || s.Contains("literature") ||
                    s.Contains("poetry") || s.Contains("biography"))
                    return "Literature & Fiction";
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive substring tests over the combined text. Categories are checked top to
        /// bottom and the first list with any hit wins, so IT keywords take priority over all later
        /// ones. "Atomic Habits" misses every earlier list and lands in Self-Help &amp; Psychology.
        /// </summary>
        private static string ClassifyByKeywords(string text)
        {
            // Local helper: true if any keyword appears anywhere in the text, ignoring case.
            bool Has(string t, string[] kw) => kw.Any(k => t.Contains(k, StringComparison.OrdinalIgnoreCase));

            if (Has(text, new[] { "linux","ubuntu","debian","fedora","red hat","redhat","centos","rhel","rhce","rhcsa","kali linux","arch linux","azure","aws ","amazon web services","google cloud","devops","docker","kubernetes","k8s","helm ","openshift","terraform","ansible","jenkins","ci/cd","github actions","cisco ","ccna","ccnp","tcp/ip","firewall","vpn ","cybersecurity","ethical hacking","penetration testing","infosec","network security","comptia","python","javascript","typescript","kotlin","golang","rust ","java ","c# ","c++ ","scala ","swift ","php ","ruby ","powershell","bash scripting","shell script",".net ","asp.net","node.js","react","angular","vue.js","django","flask ","spring boot","laravel ","machine learning","deep learning","artificial intelligence","data science","data engineering","neural network","tensorflow","pytorch","scikit","pandas ","spark ","hadoop","kafka ","power bi","tableau","sql server","postgresql","mysql","mongodb","redis ","elasticsearch","oracle db","database design","git ","github","visual studio","vscode","vim ","raspberry pi","arduino","embedded systems","microservices","cloud computing","sysadmin","system administration","active directory","sharepoint","vmware","hyper-v","microsoft excel","excel vba","microsoft word","microsoft 365","windows server","windows 10 ","windows 11 ","windows 7 ","networking guide","programming guide","developer guide" }))
                return "Information Technology";

            if (Has(text, new[] { "medicine","medical","clinical","anatomy","physiology","pharmacology","nursing","physician","surgery","surgical","neurology","cardiology","oncology","pathology","radiology","pharmacy","diagnosis","therapeutic","psychiatry","mental health","healthcare","patient care","first aid","emergency medicine","pediatrics","obstetrics","gynecology","mastering medicine","oxford medicine","medical textbook" }))
                return "Medicine & Health";

            if (Has(text, new[] { "quantum physics","quantum mechanics","astrophysics","cosmology","thermodynamics","organic chemistry","biochemistry","molecular biology","cell biology","microbiology","evolution","genetics","neuroscience","string theory","relativity","calculus","linear algebra","statistics textbook","astronomy","geology" }))
                return "Science";

            if (Has(text, new[] { "history of","world war i","world war ii","wwi ","wwii ","cold war","roman empire","ancient egypt","ancient greece","medieval history","renaissance","napoleon","winston churchill","holocaust","vietnam war","korean war","ottoman empire","mongol","viking","archaeology","ancient civilization","british empire","colonial history","american civil war","french revolution" }))
                return "History";

            if (Has(text, new[] { "business strategy","corporate finance","investment","stock market","trading","cryptocurrency","bitcoin","blockchain","startup","entrepreneurship","marketing strategy","product management","leadership","management consulting","accounting","financial analysis","personal finance","wealth management" }))
                return "Business & Finance";

            if (Has(text, new[] { "self-help","personal development","cognitive behavioral","mindfulness","productivity","atomic habits","emotional intelligence","growth mindset","communication skills","stoicism","meditation","success habits" }))
                return "Self-Help & Psychology";

            // The padded " ufo " matches only a standalone word, so it does not fire inside longer
            // words.
            if (Has(text, new[] { " ufo ","ufos","alien contact","extraterrestrial","roswell","area 51","paranormal","conspiracy theory","cryptid","bigfoot","bermuda triangle","supernatural","ghost hunting","unexplained phenomena" }))
                return "Paranormal & UFO";

            if (Has(text, new[] { "holy bible","the quran","islamic studies","christianity","buddhism","hinduism","philosophy of","metaphysics","spirituality","theology","taoism","existentialism","stoic philosophy","religious studies" }))
                return "Religion & Philosophy";

            if (Has(text, new[] { "constitutional law","criminal law","contract law","international law","geopolitics","political science","democracy","legislation","jurisprudence" }))
                return "Law & Politics";

            if (Has(text, new[] { "graphic design","typography","ui design","ux design","art history","color theory","illustration","photography guide","architectural design" }))
                return "Art & Design";

            if (Has(text, new[] { "music theory","guitar lesson","piano lesson","chord progression","music production","mixing and mastering","jazz improvisation","classical music" }))
                return "Music";

            if (Has(text, new[] { "recipe book","cooking guide","cuisine","baking guide","pastry","chef ","meal prep","food science","culinary" }))
                return "Cooking & Food";

            if (Has(text, new[] { "travel guide","backpacking","lonely planet","rough guide","world atlas","geography" }))
                return "Travel & Geography";

            if (Has(text, new[] { "manga","graphic novel","superhero","marvel comics","dc comics","comic book" }))
                return "Comics & Manga";

            if (Has(text, new[] { "science fiction","fantasy novel","mystery novel","thriller novel","romance novel","short stories","poetry collection","autobiography","biography of","literary fiction","historical fiction" }))
                return "Literature & Fiction";

            // "General" is the signal ClassifyGenreAsync uses to move on to the Open Library
            // lookup.
            return "General";
        }

        /// <summary>
        /// Compared case-insensitively, so "PAGE01.JPG" counts as an image.
        /// </summary>
        private static readonly HashSet<string> _imageExts = new(StringComparer.OrdinalIgnoreCase)
            { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" };

        /// <summary>
        /// Stored categories outside this set, including empty ones, are reclassified when an
        /// unchanged file is seen again. The set holds all 16 labels the classifiers can produce.
        /// </summary>
        private static readonly HashSet<string> _knownGenres = new(StringComparer.OrdinalIgnoreCase)
        {
            "Information Technology", "Medicine & Health", "Science", "History",
            "Business & Finance", "Self-Help & Psychology", "Literature & Fiction",
            "Law & Politics", "Art & Design", "Music", "Cooking & Food",
            "Travel & Geography", "Religion & Philosophy", "Comics & Manga",
            "Paranormal & UFO", "General"
        };
    }
}
