/*
 * Saves and loads one whiteboard document as JSON in a single-row Board table of a SQLite file.
 * FilePath is shared state: Save and LoadWithCanvas both replace it when given a non-empty path,
 * so later calls without a path reuse the last file. Save serializes with the canvas size, makes
 * sure the directory and table exist, and upserts row 1. LoadWithCanvas reads row 1 back and
 * deserializes it together with its canvas size. Save failures surface as IOException; load
 * failures surface as FileNotFoundException or InvalidDataException.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Persistence;

/// <summary>
/// 白板文档持久化（SQLite）。
/// 画布文件（.zrboke）与 AssetStore 共用同一个数据库；本类只负责 Board 表，
/// 其中一行保存 DocumentSerializer 输出的文档 JSON（含画布尺寸与格式版本）。
/// </summary>
public sealed class DocumentStore
{
    public string FilePath { get; private set; }
    private string ConnectionString => $"Data Source={FilePath}";

    public DocumentStore(string? filePath)
    {
        // A null path falls back to default.zrboke in a Bkdata folder next to the application,
        // while an empty string is kept as given, unlike in SetFilePath.
        FilePath = filePath ?? Path.Combine(AppContext.BaseDirectory, "Bkdata", "default.zrboke");
    }

    public void SetFilePath(string filePath)
    {
        // Null or empty paths are ignored, so the current FilePath stays in effect.
        if (string.IsNullOrEmpty(filePath)) return;
        FilePath = filePath;
    }

    public void Save(BoardDocument document, string? filePath, float canvasWidth, float canvasHeight)
    {
        if (!string.IsNullOrEmpty(filePath)) FilePath = filePath;
        try
        {
            // Serialization runs before any file work, so a failing serializer leaves the database
            // untouched.
            var json = DocumentSerializer.Serialize(document, canvasWidth, canvasHeight);
            var dir = Path.GetDirectoryName(FilePath);
            // A bare file name has no directory part, so nothing is created and the file is
            // resolved against the working directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            SqliteFileHelper.TryClearReadOnly(FilePath);
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                // Creating the table on every save lets a brand-new file take a board without a
                // separate setup step.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Board (
    Id          INTEGER PRIMARY KEY,       -- 固定为 1：一个文件一份文档
    Json        TEXT NOT NULL,             -- DocumentSerializer 输出
    UpdatedAt   TEXT NOT NULL              -- 保存时间（ISO 8601）
);";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // The upsert keeps exactly one row with Id 1, so repeated saves overwrite the
                // previous JSON instead of adding rows.
                cmd.CommandText = @"
INSERT INTO Board (Id, Json, UpdatedAt) VALUES (1, $json, $updatedAt)
ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt;";
                cmd.Parameters.AddWithValue("$json", json);
                // Round-trip format "o" writes an ISO 8601 UTC timestamp ending in Z.
                cmd.Parameters.AddWithValue("$updatedAt", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Every failure, including serializer and SQLite errors, is rethrown as IOException
            // with the original kept as the inner exception.
            throw new IOException("无法保存白板数据：" + ex.Message, ex);
        }
    }

    public (BoardDocument Document, float CanvasWidth, float CanvasHeight) LoadWithCanvas(string? filePath)
    {
        if (!string.IsNullOrEmpty(filePath)) FilePath = filePath;
        // The check comes first because opening a SQLite connection on a missing path would create
        // a new empty database file.
        if (!File.Exists(FilePath))
            throw new FileNotFoundException("白板文件不存在。", FilePath);

        string? json;
        using (var conn = new SqliteConnection(ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Json FROM Board WHERE Id = 1;";
            try
            {
                // ExecuteScalar yields null when row 1 is absent, and a SqliteException here, such
                // as a missing Board table, is reported as missing board data.
                json = cmd.ExecuteScalar() as string;
            }
            catch (SqliteException ex)
            {
                throw new InvalidDataException("文件中没有白板数据。", ex);
            }
        }

        if (string.IsNullOrEmpty(json))
            throw new InvalidDataException("文件中没有白板数据。");
        try
        {
            // Deserialization errors are wrapped separately, so corrupt JSON is told apart from a
            // missing row.
            return DocumentSerializer.DeserializeWithCanvas(json);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("白板数据已损坏：" + ex.Message, ex);
        }
    }
}
