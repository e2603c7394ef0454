/*
 * Round-trips data through FolderDataStore in a temporary folder per test. The tests check that
 * records are split into one file per month and that a month file disappears when it empties. They
 * also check that an older single data.json file is migrated to the current schema and written out
 * as folder files, and that settings persist. Each call to Open builds a new service, so each one
 * reloads from disk.
 */
using System.Text.Json;
using RoIncome.Core.Models;
using RoIncome.Core.Services;
using RoIncome.Core.Storage;

namespace RoIncome.Core.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("roincome").FullName;
    private string DataDir => Path.Combine(_root, "data");
    private string RecordFile(string month) => Path.Combine(DataDir, FolderDataStore.RecordDir, month + ".json");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The second path is the older single-file location, which the store reads when it is present.
    /// </summary>
    private TrackerService Open() => new(new FolderDataStore(DataDir, Path.Combine(_root, "data.json")));

    [Fact]
    public void SavedDataReloadsEqualWithOneRecordFilePerMonth()
    {
        var svc = Open();
        var category = svc.AddCategory("収集品");
        var item = svc.AddItem("ゼロピー", 3, 10, category.Id);
        var place = svc.AddPlace("プロンテラ南", PlaceKind.Field);
        svc.SetPlaceItems(place.Id, [item.Id]);
        svc.UpdatePlaceGuide(place.Id, "水", "", "風", "メモ");
        var character = svc.AddCharacter(svc.AddAccount("本垢").Id, "騎士")!;
        // The two records fall on the last day of one month and the first day of the next, so they
        // must land in two month files.
        svc.SaveRecord(null, new DateOnly(2026, 1, 31), character.Id, place.Id, [new(item.Id, 5, 3, 10, false)], 600);
        var february = svc.SaveRecord(null, new DateOnly(2026, 2, 1), character.Id, place.Id, [new(item.Id, 2, 3, 10)], null);

        var reloaded = Open().Data;

        // The models have no value equality, so the saved and reloaded data are compared as
        // serialized JSON.
        Assert.Equal(JsonSerializer.Serialize(svc.Data), JsonSerializer.Serialize(reloaded));
        Assert.True(File.Exists(RecordFile("2026-01")));
        Assert.True(File.Exists(RecordFile("2026-02")));

        // Deleting the only record of a month is expected to delete that month's file while
        // leaving the other month's file in place.
        svc.DeleteRecord(february.Id);

        Assert.True(File.Exists(RecordFile("2026-01")));
        Assert.False(File.Exists(RecordFile("2026-02")));
        Assert.Single(Open().Data.Records);
    }

    [Fact]
    public void OlderSingleFileIsUpgradedAndWrittenToTheFolder()
    {
        Guid itemId = Guid.NewGuid(), memorialId = Guid.NewGuid(), characterId = Guid.NewGuid();
        // The legacy keys UnitPrice, Memorials, MemorialId and MemorialName bind to the Legacy
        // properties through their JsonPropertyName attributes.
        File.WriteAllText(Path.Combine(_root, "data.json"), $$"""
            {
              "Version": 1,
              "Items": [ { "Id": "{{itemId}}", "Name": "ゼロピー", "UnitPrice": 120 } ],
              "Memorials": [ { "Id": "{{memorialId}}", "Name": "旧MD", "ItemIds": [ "{{itemId}}" ] } ],
              "Accounts": [ { "Name": "本垢", "Characters": [ { "Id": "{{characterId}}", "Name": "騎士" } ] } ],
              "Records": [ { "Date": "2025-03-01", "CharacterId": "{{characterId}}",
                             "MemorialId": "{{memorialId}}", "MemorialName": "旧MD",
                             "Lines": [ { "ItemId": "{{itemId}}", "ItemName": "ゼロピー", "Quantity": 3, "UnitPrice": 100 } ] } ]
            }
            """);

        var data = Open().Data;

        // Expected migration results: the item's single unit price becomes its vending price, and
        // Memorials become Places of kind Memorial. Each record is re-pointed to its place with
        // sequence 1, line unit prices become vending prices, the legacy fields are cleared, and
        // the default categories are added.
        Assert.Equal(TrackerService.CurrentVersion, data.Version);
        var item = Assert.Single(data.Items);
        Assert.Equal(120, item.VendPrice);
        Assert.Null(item.LegacyUnitPrice);
        var place = Assert.Single(data.Places);
        Assert.Equal((memorialId, "旧MD", PlaceKind.Memorial), (place.Id, place.Name, place.Kind));
        Assert.Null(data.LegacyMemorials);
        var record = Assert.Single(data.Records);
        Assert.Equal((memorialId, "旧MD", PlaceKind.Memorial, 1), (record.PlaceId, record.PlaceName, record.PlaceKind, record.Sequence));
        Assert.Equal(100, Assert.Single(record.Lines).VendPrice);
        Assert.Equal(TrackerService.DefaultCategoryNames, data.Categories.Select(c => c.Name));

        // The migrated data must already be written as folder files without any legacy keys. After
        // the old file is deleted, a reload from the folder alone must give identical data.
        Assert.True(File.Exists(Path.Combine(DataDir, FolderDataStore.SettingsFile)));
        Assert.DoesNotContain("UnitPrice", File.ReadAllText(Path.Combine(DataDir, FolderDataStore.ItemFile)));
        Assert.DoesNotContain("MemorialId", File.ReadAllText(RecordFile("2025-03")));
        File.Delete(Path.Combine(_root, "data.json"));
        Assert.Equal(JsonSerializer.Serialize(data), JsonSerializer.Serialize(Open().Data));
    }

    [Fact]
    public void SaleModeSurvivesReload()
    {
        // Sets the mode through one service, then checks it through a newly opened one.
        Open().SetSaleMode(SaleMode.Vend);

        Assert.Equal(SaleMode.Vend, Open().Data.Settings.SaleMode);
    }
}
