/*
 * Stores, lists, serves and archives files attached to animal records, and manages which image is
 * an animal's profile photo. Uploads are checked by their leading bytes through Sniff and renamed
 * for display by CleanName. They are then written under a per-tenant folder from Folder, and
 * recorded and logged in one SaveChangesAsync. Shape builds each attachment's JSON and marks it as
 * the profile when the animal's PhotoKey equals PhotoPrefix plus the attachment Id. The upload,
 * photo and delete endpoints all keep PhotoKey in that same form.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

public static class AttachmentEndpoints
{
    /// <summary>
    /// Allowed values for an attachment's Kind; an upload with any other or missing kind falls back
    /// to the last entry, and the list endpoint returns this array to clients.
    /// </summary>
    public static readonly string[] Kinds = ["Fotoğraf", "Laboratuvar", "Görüntüleme", "Belge"];
    /// <summary>
    /// Upload limit in bytes: 10 × 1024 × 1024 = 10,485,760; a file of exactly that size is
    /// accepted, one byte more is rejected.
    /// </summary>
    public const long MaxBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Marks a PhotoKey that points at an attachment: the prefix followed by the attachment Guid in
    /// its default hyphenated form.
    /// </summary>
    public const string PhotoPrefix = "file:";

    public sealed record PhotoRequest(Guid? AttachmentId);

    /// <summary>
    /// Compares the start of the upload with fixed signatures and returns the MIME type and
    /// extension to store, or null when none match; each check first ensures enough bytes were
    /// read, so a file shorter than a signature cannot match it.
    /// </summary>
    private static (string Type, string Ext)? Sniff(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF) return ("image/jpeg", ".jpg");
        if (head.Length >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47 &&
            head[4] == 0x0D && head[5] == 0x0A && head[6] == 0x1A && head[7] == 0x0A) return ("image/png", ".png");
        if (head.Length >= 5 && head[0] == 0x25 && head[1] == 0x50 && head[2] == 0x44 && head[3] == 0x46 && head[4] == 0x2D)
            return ("application/pdf", ".pdf");
        return null;
    }

    private static string Folder(IConfiguration configuration, Guid tenantId)
    {
        // Each tenant gets its own subfolder named by its Guid without hyphens; CreateDirectory
        // does nothing when the folder exists, so calling this on every request keeps the path
        // ready.
        var path = Path.Combine(DependencyInjection.DataFolder(configuration), "files", tenantId.ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// IsImage and IsProfile are derived per row, and Url points at the download endpoint rather
    /// than at the disk location.
    /// </summary>
    private static object Shape(Attachment f, string photoKey) => new
    {
        f.Id, f.AnimalId, f.ExaminationId, f.Kind, f.FileName, f.ContentType, f.Size, f.Note,
        f.UploadedByName, f.CreatedAtUtc,
        IsImage = f.ContentType.StartsWith("image/", StringComparison.Ordinal),
        IsProfile = photoKey == PhotoPrefix + f.Id,
        Url = $"/api/v1/files/{f.Id}",
    };

    public static void MapAttachments(this RouteGroupBuilder api)
    {
        api.MapGet("/animals/{animalId:guid}/attachments", async (Guid animalId, AppDbContext db) =>
        {
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == animalId);
            if (animal is null) return AuthExtensions.Missing("Hasta");
            // Newest attachment first; the animal was loaded so its PhotoKey can flag the profile
            // image in each row.
            var rows = await db.Attachments.Where(f => f.AnimalId == animalId)
                .OrderByDescending(f => f.CreatedAtUtc).ToListAsync();
            return Results.Ok(new { Kinds, MaxBytes, Items = rows.Select(f => Shape(f, animal.PhotoKey)) });
        });

        api.MapPost("/animals/{animalId:guid}/attachments", async (Guid animalId, IFormFile file,
            [FromForm] string? kind, [FromForm] string? note, [FromForm] Guid? examinationId, [FromForm] bool? setAsPhoto,
            AppDbContext db, ICurrentUser current, IConfiguration configuration, CancellationToken ct) =>
        {
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == animalId, ct);
            if (animal is null) return AuthExtensions.Missing("Hasta");
            if (file is null || file.Length == 0) return AuthExtensions.Bad("Bir dosya seçin.");
            if (file.Length > MaxBytes) return AuthExtensions.Bad("Dosya 10 MB'tan büyük olamaz.");
            // Unknown kinds are replaced rather than rejected: a kind of "X" or null becomes
            // "Belge".
            var safeKind = Kinds.Contains(kind ?? "") ? kind! : "Belge";

            // Sniff the first bytes; never trust the client's content type or name.
            var head = new byte[12];
            int read;
            await using (var stream = file.OpenReadStream())
            {
                // Reads up to 12 bytes; read is smaller for a short file, and only those bytes are
                // passed to Sniff.
                read = await stream.ReadAsync(head, ct);
            }
            // A null result fails the positional pattern, so unrecognized content is refused;
            // otherwise type and ext come from the sniffed bytes.
            if (Sniff(head.AsSpan(0, read)) is not var (type, ext))
                return AuthExtensions.Bad("Yalnızca JPEG, PNG ve PDF dosyaları yüklenebilir.");
            // A profile photo must be an image, so a PDF sent with setAsPhoto is refused before
            // anything is written.
            if (setAsPhoto == true && !type.StartsWith("image/", StringComparison.Ordinal))
                return AuthExtensions.Bad("Profil fotoğrafı JPEG ya da PNG olmalı.");

            // An examination link is accepted only when that examination belongs to the same
            // animal.
            if (examinationId is not null &&
                !await db.Examinations.AnyAsync(e => e.Id == examinationId && e.AnimalId == animalId, ct))
                return AuthExtensions.Bad("Muayene bu hastaya ait değil.");

            // Note is trimmed and cut to 300 characters; a blank note is stored as null.
            var record = new Attachment
            {
                AnimalId = animalId,
                ExaminationId = examinationId,
                Kind = setAsPhoto == true ? "Fotoğraf" : safeKind,
                ContentType = type,
                Size = file.Length,
                FileName = CleanName(file.FileName, ext),
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(note.Trim().Length, 300)],
                UploadedByName = current.UserName,
            };
            // The disk name is built from the record's Id and the sniffed extension only, so the
            // client's file name never reaches the filesystem path.
            record.StoredName = record.Id.ToString("N") + ext;
            var destination = Path.Combine(Folder(configuration, current.TenantId ?? Guid.Empty), record.StoredName);

            // The form stream is opened again to copy the whole file from its start; CreateNew
            // throws instead of overwriting an existing target.
            await using (var stream = file.OpenReadStream())
            await using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
            {
                await stream.CopyToAsync(target, ct);
            }

            // The file is already on disk here; the attachment, photo change and log entry are
            // then saved together by the single SaveChangesAsync.
            db.Attachments.Add(record);
            if (setAsPhoto == true) animal.PhotoKey = PhotoPrefix + record.Id;
            db.Log("Dosya", "Hasta", animalId, $"{animal.Name}: {record.Kind} eklendi ({record.FileName})"
                + (setAsPhoto == true ? ", profil fotoğrafı yapıldı" : ""));
            await db.SaveChangesAsync(ct);
            return Results.Created($"/api/v1/files/{record.Id}", Shape(record, animal.PhotoKey));
        }).Requires("records.write").DisableAntiforgery();

        // Files are served through the API so tenant isolation and the download
        // policy always apply; the browser never sees a path on disk.
        api.MapGet("/files/{id:guid}", async (Guid id, AppDbContext db, ICurrentUser current,
            IConfiguration configuration, HttpContext http) =>
        {
            var record = await db.Attachments.FirstOrDefaultAsync(f => f.Id == id);
            if (record is null) return AuthExtensions.Missing("Dosya");
            var source = Path.Combine(Folder(configuration, current.TenantId ?? Guid.Empty), record.StoredName);
            if (!File.Exists(source)) return AuthExtensions.Missing("Dosya");
            // nosniff makes the browser keep the stored content type, images get a policy that
            // blocks any active content, and responses may be cached privately for 86,400 seconds,
            // one day.
            http.Response.Headers.XContentTypeOptions = "nosniff";
            http.Response.Headers.CacheControl = "private, max-age=86400";
            if (record.ContentType.StartsWith("image/", StringComparison.Ordinal))
                http.Response.Headers.ContentSecurityPolicy = "default-src 'none'";
            // Range processing lets clients request byte ranges of the file.
            return Results.File(source, record.ContentType, enableRangeProcessing: true);
        });

        api.MapPost("/animals/{animalId:guid}/photo", async (Guid animalId, PhotoRequest req, AppDbContext db) =>
        {
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == animalId);
            if (animal is null) return AuthExtensions.Missing("Hasta");
            // A null AttachmentId clears the photo, but only when the current key has the
            // attachment prefix; keys in any other form are left as they are.
            if (req.AttachmentId is null)
            {
                if (animal.PhotoKey?.StartsWith(PhotoPrefix, StringComparison.Ordinal) == true) animal.PhotoKey = null;
            }
            else
            {
                // The attachment must belong to this animal and be an image before it becomes the
                // profile.
                var record = await db.Attachments.FirstOrDefaultAsync(f => f.Id == req.AttachmentId && f.AnimalId == animalId);
                if (record is null) return AuthExtensions.Missing("Dosya");
                if (!record.ContentType.StartsWith("image/", StringComparison.Ordinal))
                    return AuthExtensions.Bad("Profil fotoğrafı JPEG ya da PNG olmalı.");
                animal.PhotoKey = PhotoPrefix + record.Id;
            }
            db.Log("Güncelleme", "Hasta", animalId, $"{animal.Name}: profil fotoğrafı "
                + (req.AttachmentId is null ? "kaldırıldı" : "değiştirildi"));
            await db.SaveChangesAsync();
            return Results.Ok(new { animal.PhotoKey });
        }).Requires("records.write");

        api.MapDelete("/attachments/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var record = await db.Attachments.FirstOrDefaultAsync(f => f.Id == id);
            if (record is null) return AuthExtensions.Missing("Dosya");
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == record.AnimalId);
            // Clearing the key when this attachment was the profile keeps PhotoKey from pointing
            // at an archived file; the row itself is archived, not removed.
            if (animal?.PhotoKey == PhotoPrefix + record.Id) animal.PhotoKey = null;
            record.IsArchived = true;
            db.Log("Silme", "Dosya", id, $"{animal?.Name}: {record.Kind} kaldırıldı ({record.FileName})");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("records.write");
    }

    /// <summary>The name the clinic sees: base name, controlled characters, no path.</summary>
    private static string CleanName(string? original, string extension)
    {
        // Keeps only the last path segment, treating both slash kinds as separators, then drops
        // the extension: "C:\scans\x-ray?.jpeg" becomes "x-ray?", and the filter below leaves
        // "x-ray".
        var baseName = Path.GetFileNameWithoutExtension((original ?? "").Replace('\\', '/').Split('/').Last());
        baseName = new string(baseName.Where(c => !char.IsControl(c) && c is not '"' and not '*' and not ':' and not '<'
            and not '>' and not '?' and not '|').ToArray()).Trim();
        // A name made only of removed characters ends up empty and becomes "dosya"; longer names
        // are cut to 80 characters before the sniffed extension is appended.
        if (baseName.Length == 0) baseName = "dosya";
        if (baseName.Length > 80) baseName = baseName[..80];
        return baseName + extension;
    }
}
