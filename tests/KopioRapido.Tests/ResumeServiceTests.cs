/*
 * Round-trips a CopyOperation through IResumeService and the repositories behind it, using an
 * Engine with a temporary state folder. The operation is saved, gains a second completed file and
 * is saved again; a separate ResumeService built from the same repositories then loads it, so the
 * values checked come back from storage. The repository and a DatabaseService reopened on one
 * folder are also checked directly.
 */
using KopioRapido.Core.Data;
using KopioRapido.Core.Data.Entities;
using KopioRapido.Core.Data.Repositories;
using KopioRapido.Models;
using KopioRapido.Services;
using Xunit;

namespace KopioRapido.Tests;

public class ResumeServiceTests
{
    [Fact]
    public async Task SavedOperationLoadsBackWithItsCompletedFiles()
    {
        using var engine = new Engine();
        var resume = engine.Get<IResumeService>();
        var operation = new CopyOperation
        {
            OperationType = CopyOperationType.Mirror,
            Status = CopyStatus.Failed,
            SourcePath = "/src",
            DestinationPath = "/dst",
            StartTime = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc),
            TotalFiles = 3,
            _filesTransferred = 2,
            _bytesTransferred = 300,
            FilesDeleted = 1,
            ErrorMessage = "disk gone"
        };
        var modified = new DateTime(2026, 2, 1, 9, 30, 0, DateTimeKind.Utc);
        operation.CompletedFiles.Add(new CompletedFileInfo { RelativePath = "a.txt", FileSize = 100, LastModified = modified, CompletedAt = modified });
        await resume.SaveOperationStateAsync(operation);
        // The second save must add sub/b.txt to the stored completed files, not keep only the
        // first.
        operation.CompletedFiles.Add(new CompletedFileInfo { RelativePath = "sub/b.txt", FileSize = 200, LastModified = modified, CompletedAt = modified });
        await resume.SaveOperationStateAsync(operation);

        var loaded = await new ResumeService(engine.Get<KopioRapido.Core.Data.Repositories.OperationRepository>(),
            engine.Get<KopioRapido.Core.Data.Repositories.CompletedFileRepository>()).LoadOperationStateAsync(operation.Id);

        Assert.NotNull(loaded);
        Assert.Equal(CopyOperationType.Mirror, loaded.OperationType);
        Assert.Equal(CopyStatus.Failed, loaded.Status);
        // FilesTransferred and BytesTransferred must read back the values set through their
        // backing fields.
        Assert.Equal(("/src", "/dst", 2, 300L, 1, "disk gone"),
            (loaded.SourcePath, loaded.DestinationPath, loaded.FilesTransferred, loaded.BytesTransferred, loaded.FilesDeleted, loaded.ErrorMessage));
        Assert.Equal(new[] { "a.txt", "sub/b.txt" }, loaded.CompletedFiles.Select(f => f.RelativePath).Order());
        // Comparing ticks checks that LastModified survives storage at full precision, not only to
        // the second.
        Assert.Equal(modified.Ticks, loaded.CompletedFiles.Single(f => f.RelativePath == "sub/b.txt").LastModified.Ticks);
        // An unknown id loads as null rather than throwing.
        Assert.Null(await resume.LoadOperationStateAsync("unknown"));

        var completed = engine.Get<CompletedFileRepository>();
        Assert.True(await completed.ContainsAsync(operation.Id, "a.txt"));
        // Rows inserted straight through the repository are read back with the same LastModified
        // ticks.
        await completed.InsertRangeAsync(new[] { new CompletedFileEntity { OperationId = operation.Id, RelativePath = "c.txt", FileSize = 3, LastModified = modified, CompletedAt = modified } });
        Assert.Equal(modified.Ticks, (await completed.GetByOperationIdAsync(operation.Id)).Single(f => f.RelativePath == "c.txt").LastModified.Ticks);

        // A database service disposed and opened again on the same folder still answers.
        var database = new DatabaseService(engine.PathOf("db"));
        await database.EnsureSchemaAsync();
        database.Dispose();
        Assert.Empty(await new DatabaseService(engine.PathOf("db")).GetConnection().Table<OperationEntity>().ToListAsync());
    }
}
