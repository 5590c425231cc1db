/*
 * Stores and reads the raw bytes of media and general files in two SQLite tables inside one
 * database file, and hands out random IDs that other code keeps in place of the bytes. Every
 * method opens its own short-lived connection from the current path, so no connection is shared
 * between calls. The constructor creates the tables before any save, and changing the path
 * repoints all later calls. Assets move between databases either by copying whole tables row by
 * row, or by attaching the source and copying only a chosen ID set. GetAssetInfo, LoadMediaData
 * and a temp-file export work together to give players a real file on disk.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Elvavio.Engine.Media;

namespace Elvavio.Engine.Persistence;

/// <summary>
/// 媒体资源持久化存储库（SQLite）。
///
/// 设计思想：
/// 1. 画布文件（.zrboke）本身是一个 SQLite 数据库，本类负责其中的媒体相关表：
///    - MediaAssets                  → 媒体二进制资源（图片/音频/视频的原始字节）
///    - Files                        → 通用文件的原始字节
/// 2. 将媒体二进制从业务文本中分离，按资源 ID 按需读取。
///
/// 这种架构的好处：
///    - 单个文件可携带完整画布 + 所有媒体资源，方便分享和备份
/// </summary>
public sealed class AssetStore
{
    /// <summary>
    /// Set only by the constructor and SetDatabasePath; each set is followed by EnsureCreated, so
    /// the tables exist at whatever path is current.
    /// </summary>
    public string DatabasePath { get; private set; }
    /// <summary>
    /// Rebuilt on every read, so a new DatabasePath takes effect on the next connection without
    /// reopening anything.
    /// </summary>
    private string ConnectionString => $"Data Source={DatabasePath}";

    public AssetStore(string? databasePath = null)
    {
        DatabasePath = databasePath ?? GetDefaultDatabasePath();
        EnsureCreated();
    }

    private static string GetDefaultDatabasePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Bkdata", "default.zrboke");
    }

    public void SetDatabasePath(string databasePath)
    {
        // Null or empty input is ignored and the previous path stays in use.
        if (string.IsNullOrEmpty(databasePath)) return;
        DatabasePath = databasePath;
        EnsureCreated();
    }

    private void EnsureCreated()
    {
        var dir = Path.GetDirectoryName(DatabasePath);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // process working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        SqliteFileHelper.TryClearReadOnly(DatabasePath);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        // 媒体资源表
        //
        // ⚠ Kind 字段（MediaKind）是持久化协议的一部分，
        //   写入了数据库，历史 .zrboke 文件上就可能出现这些值。
        //   以后只能「在末尾追加」新值，绝不能插入到中间或调整已有值的顺序。
        //   例如：Image=0, Audio=1, Video=2, Pdf=3 → 如果加新类型只能追加成 Pdf=3 之后。
        //   否则旧文件里的 Kind=1 读取时会错误地变成新类型。
        using (var cmd = conn.CreateCommand())
        {
            // CREATE TABLE IF NOT EXISTS makes this repeatable on every open, but an existing
            // table with other columns is left unchanged.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS MediaAssets (
    Id          TEXT PRIMARY KEY,          -- 资源唯一标识（GUID）
    Name        TEXT NOT NULL,             -- 原始文件名
    Kind        INTEGER NOT NULL DEFAULT 0,-- 媒体类型：0=图片 1=音频 2=视频 3=PDF
                                           -- ⚠ 协议值，只能追加不能插中间，详见上方说明
    MimeType    TEXT,                      -- MIME 类型（如 image/png）
    Extension   TEXT,                      -- 文件扩展名（如 .png）
    Data        BLOB NOT NULL,             -- 二进制数据
    Size        INTEGER NOT NULL DEFAULT 0,-- 文件大小（字节）
    CreatedAt   TEXT NOT NULL              -- 创建时间（ISO 8601）
);";
            cmd.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Files (
    Id          TEXT PRIMARY KEY,          -- 文件唯一标识（GUID）
    Name        TEXT NOT NULL,             -- 原始文件名
    Extension   TEXT,                      -- 文件扩展名（如 .docx）
    Data        BLOB NOT NULL,             -- 二进制数据
    Size        INTEGER NOT NULL DEFAULT 0,-- 文件大小（字节）
    CreatedAt   TEXT NOT NULL              -- 创建时间（ISO 8601）
);";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>将图片文件保存到画布数据库，返回资源 ID</summary>
    public string SaveImage(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        var name = Path.GetFileName(filePath);
        var ext = Path.GetExtension(filePath);
        var mime = GetMimeType(ext);
        return SaveMedia(bytes, name, MediaKind.Image, mime, ext);
    }

    public string SaveImageBytes(byte[] bytes, string name = "image.png")
    {
        var ext = Path.GetExtension(name);
        // A name such as "clip" has no extension, so it is stored as ".png" with "image/png",
        // while the Name column keeps "clip".
        if (string.IsNullOrEmpty(ext)) ext = ".png";
        var mime = GetMimeType(ext);
        return SaveMedia(bytes, name, MediaKind.Image, mime, ext);
    }

    /// <summary>将音频文件保存到画布数据库，返回资源 ID</summary>
    public string SaveAudio(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        var name = Path.GetFileName(filePath);
        var ext = Path.GetExtension(filePath);
        // An unknown or missing extension (Path.GetExtension gives "") maps to
        // "application/octet-stream"; the empty extension is still stored as "".
        var mime = GetMimeType(ext);
        return SaveMedia(bytes, name, MediaKind.Audio, mime, ext);
    }

    /// <summary>将视频文件保存到画布数据库，返回资源 ID</summary>
    public string SaveVideo(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        var name = Path.GetFileName(filePath);
        var ext = Path.GetExtension(filePath);
        var mime = GetMimeType(ext);
        return SaveMedia(bytes, name, MediaKind.Video, mime, ext);
    }

    /// <summary>将任意文件保存到画布数据库（Files 表），返回文件 ID</summary>
    public string SaveFile(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        var name = Path.GetFileName(filePath);
        var ext = Path.GetExtension(filePath);
        // The "N" format gives 32 hex digits with no hyphens; the same format is used for media
        // IDs, so both tables share one ID style.
        var id = Guid.NewGuid().ToString("N");

        SqliteFileHelper.TryClearReadOnly(DatabasePath);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO Files (Id, Name, Extension, Data, Size, CreatedAt)
VALUES ($id, $name, $ext, $data, $size, $createdAt);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$ext", ext);
        cmd.Parameters.AddWithValue("$data", bytes);
        cmd.Parameters.AddWithValue("$size", bytes.Length);
        // The "o" round-trip format on UTC time stores an ISO 8601 string ending in "Z", matching
        // the TEXT CreatedAt column.
        cmd.Parameters.AddWithValue("$createdAt", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
        return id;
    }

    private string SaveMedia(byte[] bytes, string name, MediaKind kind, string mime, string ext)
    {
        var id = Guid.NewGuid().ToString("N");

        SqliteFileHelper.TryClearReadOnly(DatabasePath);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        // 直接 INSERT 完整 Blob（图片通常几百 KB ~ 几 MB，足够小）
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO MediaAssets (Id, Name, Kind, MimeType, Extension, Data, Size, CreatedAt)
VALUES ($id, $name, $kind, $mime, $ext, $data, $size, $createdAt);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$name", name);
        // The enum is stored as its integer value, which is why its numbering must stay stable for
        // old files to read back correctly.
        cmd.Parameters.AddWithValue("$kind", (int)kind);
        cmd.Parameters.AddWithValue("$mime", mime);
        cmd.Parameters.AddWithValue("$ext", ext);
        cmd.Parameters.AddWithValue("$data", bytes);
        // Size is taken from the byte array, so it always matches length(Data) for rows written
        // here.
        cmd.Parameters.AddWithValue("$size", bytes.Length);
        cmd.Parameters.AddWithValue("$createdAt", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();

        return id;
    }

    public void CopyAllAssetsFrom(string sourceDatabasePath)
    {
        if (string.IsNullOrEmpty(sourceDatabasePath)) return;
        // This compares the raw strings, ignoring case only; two different spellings of the same
        // file (relative vs. full path) are not caught here.
        if (string.Equals(sourceDatabasePath, DatabasePath, StringComparison.OrdinalIgnoreCase)) return;
        if (!File.Exists(sourceDatabasePath)) return;

        using var srcConn = new SqliteConnection($"Data Source={sourceDatabasePath}");
        srcConn.Open();

        SqliteFileHelper.TryClearReadOnly(DatabasePath);
        using var dstConn = new SqliteConnection(ConnectionString);
        dstConn.Open();

        // INSERT OR IGNORE keeps any destination row whose Id already exists, so copying twice
        // adds nothing and never overwrites local data.
        CopyTable(srcConn, dstConn, "MediaAssets", @"INSERT OR IGNORE INTO MediaAssets (Id, Name, Kind, MimeType, Extension, Data, Size, CreatedAt) VALUES ($Id, $Name, $Kind, $MimeType, $Extension, $Data, $Size, $CreatedAt)");
        CopyTable(srcConn, dstConn, "Files", @"INSERT OR IGNORE INTO Files (Id, Name, Extension, Data, Size, CreatedAt) VALUES ($Id, $Name, $Extension, $Data, $Size, $CreatedAt)");
    }

    /// <summary>
    /// Copies one table row by row with no transaction, so a failure midway leaves the rows already
    /// inserted in place.
    /// </summary>
    private static void CopyTable(SqliteConnection srcConn, SqliteConnection dstConn, string table, string insertSql)
    {
        using (var chk = srcConn.CreateCommand())
        {
            chk.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=$n;";
            chk.Parameters.AddWithValue("$n", table);
            // A source file that lacks the table, such as one made before the table existed, is
            // skipped rather than raising an error.
            if (Convert.ToInt64(chk.ExecuteScalar() ?? 0L) == 0) return;
        }
        using var cmd = srcConn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {table};";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            using var insert = dstConn.CreateCommand();
            insert.CommandText = insertSql;
            for (int i = 0; i < reader.FieldCount; i++)
                insert.Parameters.AddWithValue("$" + reader.GetName(i), reader.IsDBNull(i) ? (object)DBNull.Value : reader.GetValue(i));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// 按需读图片二进制。
    /// </summary>
    public byte[]? LoadImage(string assetId) => LoadMediaData(assetId);

    /// <summary>
    /// 把缩略图（jpg）入库并返回新 ID。
    /// 名称用原视频名前缀，便于导出排查时人眼对应。
    /// </summary>
    public string SaveThumbnail(byte[] jpgBytes, string videoFileName)
    {
        var name = Path.GetFileNameWithoutExtension(videoFileName) + "_thumb.jpg";
        return SaveMedia(jpgBytes, name, MediaKind.Image, "image/jpeg", ".jpg");
    }

    /// <summary>读取缩略图二进制（视频卡片）</summary>
    public byte[]? LoadThumbnail(string assetId) => LoadMediaData(assetId);

    /// <summary>
    /// 取图片 BLOB 大小（不读数据本身）。
    /// 用 length() SQL 避免 SELECT Data 解压/IO 全部图像数据。
    /// </summary>
    public long GetImageSize(string assetId) => GetMediaSize(assetId);

    /// <summary>
    /// 读取图片 BLOB **头部** count 字节（无需读整个图像）。
    /// </summary>
    public byte[]? LoadImageHead(string assetId, int count)
    {
        // A null or empty ID or a non-positive count returns null without opening the database.
        if (string.IsNullOrEmpty(assetId) || count <= 0) return null;
        try
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // SQLite substr on a BLOB counts bytes from position 1; asking for 16 bytes of a
            // 10-byte blob returns all 10, and a missing row gives null.
            cmd.CommandText = "SELECT substr(Data, 1, $n) FROM MediaAssets WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$n", count);
            cmd.Parameters.AddWithValue("$id", assetId);
            return cmd.ExecuteScalar() as byte[];
        }
        catch { return null; }
    }

    /// <summary>取任意类型媒体（图片 / 音频 / 视频）的 BLOB 字节大小</summary>
    public long GetMediaSize(string assetId)
    {
        // Zero is returned both for an empty ID and, below, for a missing row, so callers cannot
        // tell those from an empty blob.
        if (string.IsNullOrEmpty(assetId)) return 0;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT length(Data) FROM MediaAssets WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", assetId);
        var obj = cmd.ExecuteScalar();
        // length() on a BLOB returns its byte count as an integer, which arrives as long; a
        // missing row makes ExecuteScalar return null.
        return obj is long l ? l : (obj == null || obj is DBNull) ? 0L : Convert.ToInt64(obj);
    }

    /// <summary>把图片缩略 jpg 入库，返回 ThumbnailAssetId</summary>
    public string SaveImageThumbnail(byte[] jpgBytes, string imageFileName)
    {
        var name = Path.GetFileNameWithoutExtension(imageFileName) + "_thumb.jpg";
        return SaveMedia(jpgBytes, name, MediaKind.Image, "image/jpeg", ".jpg");
    }

    /// <summary>诊断：累计 LoadMediaData 调用次数 / 耗时（毫秒）</summary>
    public static int AssetLoadCount;
    public static double AssetLoadMs;
    /// <summary>
    /// Resets the diagnostic counters; they are static, so every AssetStore instance shares and
    /// clears the same totals.
    /// </summary>
    public static void ResetAssetPerf() { AssetLoadCount = 0; AssetLoadMs = 0; }

    /// <summary>读取任意类型媒体（图片 / 音频 / 视频）的原始 BLOB 字节（编辑/播放用）</summary>
    public byte[]? LoadMediaData(string assetId)
    {
        // Counted on every call, including calls through LoadImage and LoadThumbnail and for IDs
        // that are not found.
        AssetLoadCount++;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Data FROM MediaAssets WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", assetId);
        // A missing ID returns null rather than throwing, because the scalar is null and the cast
        // fails quietly.
        var result = cmd.ExecuteScalar() as byte[];
        return result;
    }

    /// <summary>
    /// 从远端自包含资产库只复制「指定 ID 集合」的行（不全量拷 Data 大图）。
    /// 本地库 ATTACH 远程库，用临时表 + IN 子查询精准命中 ID（避免 IN(@p0..@pN) 超限）。
    /// ID 按区分大小写的方式去重。
    /// </summary>
    public int CopyAssetsByIdsFrom(string sourceDatabasePath, IEnumerable<string> assetIds, Action<int>? progress = null)
    {
        if (string.IsNullOrEmpty(sourceDatabasePath)) return 0;
        if (!File.Exists(sourceDatabasePath)) return 0;
        // Unlike CopyAllAssetsFrom, both paths are made full first, so a relative and an absolute
        // path to the same file are treated as equal.
        if (string.Equals(Path.GetFullPath(sourceDatabasePath), Path.GetFullPath(DatabasePath),
            StringComparison.OrdinalIgnoreCase)) return 0;

        // Blank IDs are dropped and duplicates removed by exact match, so "A1" and "a1" both stay
        // and are looked up separately.
        var ids = assetIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) return 0;

        SqliteFileHelper.TryClearReadOnly(DatabasePath);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        // ① ATTACH 远程资产库（主库连接上可见 `src.MediaAssets` / `src.Files`）
        using (var att = conn.CreateCommand())
        {
            // ATTACH runs before the try block, so if it fails there is nothing to detach and the
            // error reaches the caller.
            att.CommandText = "ATTACH DATABASE $path AS src;";
            att.Parameters.AddWithValue("$path", sourceDatabasePath);
            att.ExecuteNonQuery();
        }

        try
        {
            // ② 临时 ID 表（TEXT 主键，连接内临时表无并发安全问题）
            using (var tmp = conn.CreateCommand())
            {
                // The temp table lives only on this connection; the DELETE clears any rows left
                // from an earlier run if the table already existed.
                tmp.CommandText = @"
CREATE TEMP TABLE IF NOT EXISTS _copy_ids (Id TEXT PRIMARY KEY);
DELETE FROM _copy_ids;";
                tmp.ExecuteNonQuery();
            }

            // Wrapping the ID inserts in one transaction with a reused parameter lets thousands of
            // IDs go in as a single commit.
            using (var tx = conn.BeginTransaction())
            using (var ins = conn.CreateCommand())
            {
                ins.Transaction = tx;
                ins.CommandText = "INSERT OR IGNORE INTO _copy_ids (Id) VALUES ($id);";
                var pId = ins.Parameters.Add("$id", SqliteType.Text);
                foreach (var id in ids)
                {
                    pId.Value = id;
                    ins.ExecuteNonQuery();
                }
                tx.Commit();
            }

            int inserted = 0;
            using (var tx2 = conn.BeginTransaction())
            {
                // The same ID set is matched against both tables. For IDs {a, b, c}, with a
                // already local and c absent from the source, MediaAssets adds only b and the
                // count reflects that.
                inserted += CopyRowsInDatabase(conn, tx2, "MediaAssets",
                    "Id, Name, Kind, MimeType, Extension, Data, Size, CreatedAt");
                inserted += CopyRowsInDatabase(conn, tx2, "Files",
                    "Id, Name, Extension, Data, Size, CreatedAt");
                tx2.Commit();
            }

            // Progress is reported once with the final total, not per row.
            progress?.Invoke(inserted);
            return inserted;
        }
        finally
        {
            using var det = conn.CreateCommand();
            det.CommandText = "DETACH DATABASE src;";
            // Detach errors are swallowed so they do not hide the result or an earlier exception.
            try { det.ExecuteNonQuery(); } catch { }
        }
    }

    /// <summary>
    /// 主库上已 ATTACH src 后：INSERT table … SELECT … WHERE Id IN (SELECT Id FROM _copy_ids)。
    /// 跳过源库中不存在的行。
    /// </summary>
    private static int CopyRowsInDatabase(SqliteConnection conn, SqliteTransaction tx, string table, string columns)
    {
        // 源库若完全没有这张表（老档案）跳过，而非抛异常
        using (var chk = conn.CreateCommand())
        {
            // Every command on a connection with an open transaction must carry that transaction,
            // or Microsoft.Data.Sqlite refuses to run it.
            chk.Transaction = tx;
            chk.CommandText = "SELECT count(*) FROM src.sqlite_master WHERE type='table' AND name=$n;";
            chk.Parameters.AddWithValue("$n", table);
            if (Convert.ToInt64(chk.ExecuteScalar() ?? 0L) == 0) return 0;
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The same column list feeds both INSERT and SELECT, so columns line up by position; OR
        // IGNORE keeps local rows and the return value counts only new rows.
        cmd.CommandText = $@"
INSERT OR IGNORE INTO {table} ({columns})
SELECT {columns} FROM src.{table}
WHERE Id IN (SELECT Id FROM _copy_ids);";
        return cmd.ExecuteNonQuery();
    }

    /// <summary>读取通用文件的原始 BLOB 字节（Files 表）</summary>
    public byte[]? LoadFileData(string fileId)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Data FROM Files WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", fileId);
        // Looks only in Files; an ID saved through SaveMedia returns null here.
        return cmd.ExecuteScalar() as byte[];
    }

    /// <summary>获取资源信息（不读取数据本身）</summary>
    public AssetInfo? GetAssetInfo(string assetId)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, Name, Kind, MimeType, Extension, Size, CreatedAt
FROM MediaAssets WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", assetId);
        using var reader = cmd.ExecuteReader();
        // No matching row gives null; a row is read without checking that Kind is a defined
        // MediaKind value.
        if (!reader.Read()) return null;

        return new AssetInfo
        {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            Kind = (MediaKind)reader.GetInt32(2),
            MimeType = reader.IsDBNull(3) ? null : reader.GetString(3),
            Extension = reader.IsDBNull(4) ? null : reader.GetString(4),
            Size = reader.GetInt32(5),
            CreatedAt = reader.GetString(6)
        };
    }

    /// <summary>
    /// 把媒体资源的原始 BLOB 导出到临时文件，返回磁盘路径。
    /// 已存在且大小相等则复用，避免反复写盘；扩展名缺失时按 Kind 兜底。失败返回 null。
    /// </summary>
    public string? ExportMediaToTempFile(string? assetId)
    {
        if (string.IsNullOrEmpty(assetId)) return null;
        var info = GetAssetInfo(assetId);
        // Info and data are read over two separate connections; either being missing, or an empty
        // blob, ends the export.
        var bytes = LoadMediaData(assetId);
        if (info == null || bytes == null || bytes.Length == 0) return null;

        var ext = info.Extension;
        if (string.IsNullOrEmpty(ext))
        {
            // Only used when the stored extension is empty; kinds not listed here fall back to
            // ".bin".
            ext = info.Kind switch
            {
                MediaKind.Image => ".png",
                MediaKind.Audio => ".mp3",
                MediaKind.Video => ".mp4",
                _ => ".bin",
            };
        }
        // An extension stored as "png" becomes ".png".
        if (!ext.StartsWith('.')) ext = "." + ext;

        try
        {
            var dir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "telveTia_assets"));
            Directory.CreateDirectory(dir);
            var full = Path.GetFullPath(Path.Combine(dir, assetId + ext));
            // The resolved file must sit directly in the temp folder; an ID such as "sub/x"
            // resolves to a subfolder and null is returned.
            if (!string.Equals(Path.GetDirectoryName(full),
                    dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.Ordinal))
                return null;
            // A file already present with the same byte length is reused without comparing
            // contents, so only the size decides whether it is rewritten.
            if (File.Exists(full) && new FileInfo(full).Length == bytes.Length)
                return full;
            File.WriteAllBytes(full, bytes);
            return full;
        }
        catch { return null; }
    }

    /// <summary>删除指定媒体资源</summary>
    public void DeleteAsset(string assetId)
    {
        SqliteFileHelper.TryClearReadOnly(DatabasePath);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Only MediaAssets is touched; rows in Files are not removed by this method.
        cmd.CommandText = "DELETE FROM MediaAssets WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.ExecuteNonQuery();
        // 同步释放该资源的 GIF 解码缓存，下一次访问会按需重新加载。
        GifAnimator.Invalidate(assetId);
    }

    /// <summary>
    /// Matching ignores case, so ".JPG" gives "image/jpeg"; anything unlisted, including "", gives
    /// "application/octet-stream".
    /// </summary>
    private static string GetMimeType(string extension) => extension.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".mp4" => "video/mp4",
        ".avi" => "video/x-msvideo",
        ".mov" => "video/quicktime",
        _ => "application/octet-stream"
    };
}

/// <summary>
/// Carries one MediaAssets row without the Data blob, as filled by GetAssetInfo; string fields
/// default to "" so an unfilled instance has no nulls there.
/// </summary>
public sealed class AssetInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public MediaKind Kind { get; set; }
    public string? MimeType { get; set; }
    public string? Extension { get; set; }
    /// <summary>
    /// Filled from the Size column, which SaveMedia sets to the byte array's length.
    /// </summary>
    public int Size { get; set; }
    public string CreatedAt { get; set; } = "";
}
