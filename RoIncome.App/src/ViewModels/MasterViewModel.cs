/*
 * Backs the master-data screen for accounts, characters, categories, items and hunting places,
 * saving every edit at once. Each command trims and checks its input, calls TrackerService to
 * store the change, then rebuilds the affected observable lists from _svc.Data and reselects
 * entries by Id. Selection changes cascade: choosing a place reloads its item checks and guide
 * fields, and choosing an account reloads its characters. Two loading flags stop the
 * save-on-change callbacks from writing back values that code is only loading. Item and check
 * lists are shown through WPF collection views whose filters read CategoryFilterId and ItemFilter,
 * so changing those only needs a view refresh.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RoIncome.Core.Models;
using RoIncome.Core.Services;

namespace RoIncome.App.ViewModels;

/// <summary>マスタ管理ビュー（アカウント／キャラ／カテゴリ／アイテム／狩場）。編集は即保存。</summary>
public sealed partial class MasterViewModel : ObservableObject
{
    /// <summary>
    /// Holds no copy of the data: every reload reads _svc.Data afresh.
    /// </summary>
    private readonly TrackerService _svc;
    /// <summary>
    /// True only while LoadItemChecks rebuilds the list, so a check callback raised during the
    /// rebuild cannot save a partly built item set onto the place.
    /// </summary>
    private bool _loadingChecks;
    /// <summary>
    /// LoadGuide sets the four guide properties one at a time, and each setter calls SaveGuide.
    /// Without this flag, the first assignment would save the new value together with the previous
    /// place's other three fields into the newly selected place.
    /// </summary>
    private bool _loadingGuide;
    /// <summary>
    /// Label for items whose category is missing, and for the Guid.Empty option entry.
    /// </summary>
    private const string UncategorizedName = "(未分類)";

    /// <summary>「全カテゴリ」を表すコンボボックス項目の番兵 ID（(未分類) = Guid.Empty とは別）。</summary>
    public static readonly Guid AllCategoriesId = new("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// One row per stored item, in stored order; ItemsView filters it for display.
    /// </summary>
    public ObservableCollection<ItemRow> Items { get; } = new();
    /// <summary>
    /// Real categories only, for the category editor; unlike the two option lists below it has no
    /// uncategorized entry.
    /// </summary>
    public ObservableCollection<NamedEntry> Categories { get; } = new();
    /// <summary>アイテム登録画面のカテゴリ選択肢（未分類を含む。ID = Guid.Empty）。</summary>
    public ObservableCollection<NamedEntry> CategoryOptions { get; } = new();
    /// <summary>アイテム一覧のカテゴリ絞り込み。(すべて) を含む、ID は未分類 Guid.Empty。</summary>
    public ObservableCollection<NamedEntry> CategoryFilterOptions { get; } = new();
    public ObservableCollection<PlaceEntry> Places { get; } = new();
    /// <summary>
    /// The MD kind can be refused later by UpdatePlace when a place already has several records on
    /// one day.
    /// </summary>
    public IReadOnlyList<PlaceKindOption> PlaceKindOptions { get; } = new[]
    {
        new PlaceKindOption(PlaceKind.Memorial, "MD（1日1回）"),
        new PlaceKindOption(PlaceKind.Field, "平地（1日に何回でも）"),
    };
    /// <summary>選択中の狩場に出現するアイテムのチェック一覧（カテゴリで絞り込み可）。</summary>
    public ObservableCollection<ItemCheck> ItemChecks { get; } = new();
    /// <summary>
    /// Characters always lists the characters of SelectedAccount.
    /// </summary>
    public ObservableCollection<NamedEntry> Accounts { get; } = new();
    public ObservableCollection<NamedEntry> Characters { get; } = new();

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _newItemName = "";
    /// <summary>
    /// Negative prices typed here are stored as 0 by AddItem.
    /// </summary>
    [ObservableProperty] private long _newItemNpcPrice;
    [ObservableProperty] private long _newItemVendPrice;
    /// <summary>
    /// Guid.Empty means uncategorized and is stored as a null category.
    /// </summary>
    [ObservableProperty] private Guid _newItemCategoryId = Guid.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveItemCommand))] private ItemRow? _selectedItem;
    /// <summary>
    /// Starts on the sentinel, so every item is shown at first.
    /// </summary>
    [ObservableProperty] private Guid _categoryFilterId = AllCategoriesId;
    partial void OnCategoryFilterIdChanged(Guid value)
    {
        // The filter predicate reads this property, so the view must be told to re-evaluate.
        ItemsView.Refresh();
        // A specific filter, including uncategorized (Guid.Empty), also presets the new item's
        // category, so a newly added item stays visible under that filter.
        if (value != AllCategoriesId) NewItemCategoryId = value;
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCategoryCommand), nameof(RemoveCategoryCommand), nameof(MoveCategoryUpCommand), nameof(MoveCategoryDownCommand))]
    private NamedEntry? _selectedCategory;
    partial void OnSelectedCategoryChanged(NamedEntry? value)
    {
        // Cleared selection leaves the typed text alone, so AddCategory can still use it.
        if (value != null) CategoryNameInput = value.Name;
    }

    [ObservableProperty] private string _categoryNameInput = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UpdatePlaceCommand), nameof(RemovePlaceCommand))]
    private PlaceEntry? _selectedPlace;
    partial void OnSelectedPlaceChanged(PlaceEntry? value)
    {
        if (value != null)
        {
            PlaceNameInput = value.Name;
            PlaceKindInput = value.Kind;
        }
        // Runs even when value is null, which empties the check list and clears the guide fields.
        LoadItemChecks();
        LoadGuide();
    }

    [ObservableProperty] private string _placeNameInput = "";
    [ObservableProperty] private PlaceKind _placeKindInput;
    [ObservableProperty] private string _itemFilter = "";
    partial void OnItemFilterChanged(string value) => ItemChecksView.Refresh();

    /// <summary>
    /// Choices for the guide fields; the guide stores plain text, so saved values need not match
    /// these.
    /// </summary>
    public IReadOnlyList<string> ElementOptions { get; } = new[] { "無", "水", "地", "火", "風", "毒", "聖", "闇", "念", "不死" };
    public IReadOnlyList<string> ResistOptions { get; } = new[]
    {
        "無属性耐性", "水耐性", "地耐性", "火耐性", "風耐性",
        "毒耐性", "聖耐性", "闇耐性", "念耐性", "不死耐性",
    };
    [ObservableProperty] private string _guideArmor = "";
    [ObservableProperty] private string _guideGarment = "";
    [ObservableProperty] private string _guideWeapon = "";
    [ObservableProperty] private string _guideNotes = "";

    /// <summary>
    /// Any single edit saves all four guide fields together.
    /// </summary>
    partial void OnGuideArmorChanged(string value) => SaveGuide();
    partial void OnGuideGarmentChanged(string value) => SaveGuide();
    partial void OnGuideWeaponChanged(string value) => SaveGuide();
    partial void OnGuideNotesChanged(string value) => SaveGuide();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameAccountCommand), nameof(RemoveAccountCommand), nameof(AddCharacterCommand))]
    private NamedEntry? _selectedAccount;
    partial void OnSelectedAccountChanged(NamedEntry? value)
    {
        if (value != null) AccountNameInput = value.Name;
        // Null selects the new account's first character, if any.
        ReloadCharacters(null);
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCharacterCommand), nameof(RemoveCharacterCommand))]
    private NamedEntry? _selectedCharacter;
    partial void OnSelectedCharacterChanged(NamedEntry? value)
    {
        if (value != null) CharacterNameInput = value.Name;
    }

    [ObservableProperty] private string _accountNameInput = "";
    [ObservableProperty] private string _characterNameInput = "";

    public MasterViewModel(TrackerService svc)
    {
        _svc = svc;
        // Views are created before Refresh because the reload paths refresh them.
        ItemsView = CollectionViewSource.GetDefaultView(Items);
        ItemsView.Filter = o => o is ItemRow row && (CategoryFilterId == AllCategoriesId || row.CategoryId == CategoryFilterId);
        ItemChecksView = CollectionViewSource.GetDefaultView(ItemChecks);
        // Blank text shows all; otherwise a case-insensitive substring match on the trimmed text.
        ItemChecksView.Filter = o => o is ItemCheck c
            && (string.IsNullOrWhiteSpace(ItemFilter) || c.Name.Contains(ItemFilter.Trim(), StringComparison.OrdinalIgnoreCase));
        Refresh();
    }

    /// <summary>カテゴリで絞り込んだアイテム一覧のビュー。</summary>
    public ICollectionView ItemsView { get; }

    /// <summary>狩場のアイテムチェック一覧のビュー（テキスト絞り込み用）。</summary>
    public ICollectionView ItemChecksView { get; }

    public void Refresh()
    {
        // Ids are read first because each reload rebuilds its list with new entries and reassigns
        // the selection.
        var placeId = SelectedPlace?.Id;
        var accountId = SelectedAccount?.Id;
        var characterId = SelectedCharacter?.Id;
        ReloadCategories(SelectedCategory?.Id);
        ReloadPlaces(placeId);
        ReloadAccounts(accountId, characterId);
    }

    // ---- アイテム ----

    private void ReloadItems()
    {
        // Rows are recreated, so the selection is restored by Id; it becomes null if the item no
        // longer exists.
        var selectedId = SelectedItem?.Id;
        Items.Clear();
        foreach (var item in _svc.Data.Items) Items.Add(new ItemRow(item, _svc));
        SelectedItem = Items.FirstOrDefault(i => i.Id == selectedId);
    }

    [RelayCommand]
    private void AddItem()
    {
        var name = NewItemName.Trim();
        if (name.Length == 0) { StatusMessage = "アイテム名を入力してください"; return; }
        // Exact, case-sensitive match against the trimmed name.
        if (_svc.Data.Items.Any(i => i.Name == name)) { StatusMessage = $"「{name}」は登録済みです"; return; }
        Guid? catId = NewItemCategoryId == Guid.Empty ? null : NewItemCategoryId;
        // For example, an NPC price of -50 is stored as 0.
        var item = _svc.AddItem(name, Math.Max(0, NewItemNpcPrice), Math.Max(0, NewItemVendPrice),
            catId);
        var row = new ItemRow(item, _svc);
        // The row is appended instead of reloading the list, so the rest of the list is left as it
        // is.
        Items.Add(row);
        SelectedItem = row;
        // 選択中の狩場があれば、すぐ出現対象にチェックを入れた状態にして排出履歴登録を可能にする
        if (SelectedPlace != null) _svc.AddItemToPlace(SelectedPlace.Id, item.Id);
        // Rebuilds the checks so the new item appears, already checked when it was added to the
        // selected place.
        LoadItemChecks();
        NewItemName = "";
        NewItemNpcPrice = 0;
        NewItemVendPrice = 0;
        StatusMessage = $"「{name}」を追加しました";
    }

    private bool HasSelectedItem => SelectedItem != null;

    [RelayCommand(CanExecute = nameof(HasSelectedItem))]
    private void RemoveItem()
    {
        if (SelectedItem == null) return;
        var name = SelectedItem.Name;
        _svc.RemoveItem(SelectedItem.Id);
        // Removes the row directly; the stored item and the row share the same Id.
        Items.Remove(SelectedItem);
        // Drops the removed item from the selected place's checks.
        LoadItemChecks();
        StatusMessage = $"「{name}」を削除しました（過去の記録は残ります）";
    }

    // ---- カテゴリ ----

    private bool HasSelectedCategory => SelectedCategory != null;

    /// <summary>
    /// Builds three lists that share the same entry objects. With categories A and B, the filter
    /// options are (すべて), A, B, (未分類) and the item options are A, B, (未分類).
    /// </summary>
    private void ReloadCategories(Guid? selectId)
    {
        Categories.Clear();
        CategoryOptions.Clear();
        CategoryFilterOptions.Clear();
        CategoryFilterOptions.Add(new NamedEntry(AllCategoriesId, "(すべて)"));
        foreach (var c in _svc.Data.Categories)
        {
            var e = new NamedEntry(c.Id, c.Name);
            Categories.Add(e);
            CategoryOptions.Add(e);
            CategoryFilterOptions.Add(e);
        }
        var none = new NamedEntry(Guid.Empty, UncategorizedName);
        CategoryOptions.Add(none);
        CategoryFilterOptions.Add(none);
        // A null or missing Id leaves no category selected.
        SelectedCategory = Categories.FirstOrDefault(x => x.Id == selectId);
        // Falls back when the filtered or preset category has just been removed.
        if (!CategoryFilterOptions.Any(o => o.Id == CategoryFilterId)) CategoryFilterId = AllCategoriesId;
        if (!CategoryOptions.Any(o => o.Id == NewItemCategoryId)) NewItemCategoryId = Guid.Empty;
        // Raised even when the value is unchanged, so the bound combo boxes re-read their Id
        // against the rebuilt option lists.
        OnPropertyChanged(nameof(CategoryFilterId));
        OnPropertyChanged(nameof(NewItemCategoryId));
        // Item rows and checks show category names and order, which may have changed.
        ReloadItems();
        LoadItemChecks();
    }

    [RelayCommand]
    private void AddCategory()
    {
        var name = CategoryNameInput.Trim();
        if (name.Length == 0) { StatusMessage = "カテゴリ名を入力してください"; return; }
        if (_svc.Data.Categories.Any(c => c.Name == name)) { StatusMessage = $"「{name}」は登録済みです"; return; }
        var cat = _svc.AddCategory(name);
        ReloadCategories(cat.Id);
        StatusMessage = $"カテゴリ「{name}」を追加しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedCategory))]
    private void RenameCategory()
    {
        if (SelectedCategory == null) return;
        var name = CategoryNameInput.Trim();
        // An empty name is ignored without a message; the name is not checked for duplicates here.
        if (name.Length == 0) return;
        _svc.RenameCategory(SelectedCategory.Id, name);
        ReloadCategories(SelectedCategory.Id);
        StatusMessage = "カテゴリ名を変更しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedCategory))]
    private void RemoveCategory()
    {
        if (SelectedCategory == null) return;
        var name = SelectedCategory.Name;
        // Counted before removal, because afterwards the items no longer belong to this category.
        var moved = _svc.CountItemsInCategory(SelectedCategory.Id);
        _svc.RemoveCategory(SelectedCategory.Id);
        ReloadCategories(null);
        StatusMessage = moved > 0
            ? $"カテゴリ「{name}」を削除しました（{moved}件のアイテムは未分類になりました）"
            : $"カテゴリ「{name}」を削除しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedCategory))]
    private void MoveCategoryUp() => MoveCategory(-1);

    [RelayCommand(CanExecute = nameof(HasSelectedCategory))]
    private void MoveCategoryDown() => MoveCategory(1);

    private void MoveCategory(int delta)
    {
        // Delta -1 moves the category up and +1 moves it down; the reload keeps the same category
        // selected at its new position.
        if (SelectedCategory == null) return;
        _svc.MoveCategory(SelectedCategory.Id, delta);
        ReloadCategories(SelectedCategory.Id);
    }

    // ---- ガイド（属性・耐性メモ） ----

    private void LoadGuide()
    {
        _loadingGuide = true;
        // Reads the stored guide by Id; with no place or no guide, all four fields become empty.
        var guide = SelectedPlace == null ? null : _svc.FindPlace(SelectedPlace.Id)?.Guide;
        GuideArmor = guide?.ArmorElement ?? "";
        GuideGarment = guide?.GarmentResist ?? "";
        GuideWeapon = guide?.WeaponElement ?? "";
        GuideNotes = guide?.Notes ?? "";
        _loadingGuide = false;
    }

    private void SaveGuide()
    {
        if (_loadingGuide || SelectedPlace == null) return;
        // Sends all four fields on every save.
        _svc.UpdatePlaceGuide(SelectedPlace.Id, GuideArmor ?? "", GuideGarment ?? "", GuideWeapon ?? "", GuideNotes ?? "");
    }

    // ---- 狩場 ----

    private bool HasSelectedPlace => SelectedPlace != null;

    private void ReloadPlaces(Guid? selectId)
    {
        Places.Clear();
        // OrderBy is stable, so places of the same kind keep their stored order.
        foreach (var p in _svc.Data.Places.OrderBy(p => p.Kind))
            Places.Add(new PlaceEntry(p.Id, p.Name, p.Kind));
        // Unlike categories, a place is always selected whenever any exist.
        SelectedPlace = Places.FirstOrDefault(m => m.Id == selectId) ?? Places.FirstOrDefault();
        // Called again because the setter above raises no change, and so no reload, when the new
        // selection equals the old one.
        LoadItemChecks();
    }

    /// <summary>選択中の狩場に出現するアイテムのチェック一覧を作り直す（任意カテゴリ順）。</summary>
    private void LoadItemChecks()
    {
        _loadingChecks = true;
        ItemChecks.Clear();
        var place = SelectedPlace == null ? null : _svc.FindPlace(SelectedPlace.Id);
        if (place != null)
        {
            // Groups items by category position; the stable sort keeps stored order within each
            // category.
            foreach (var item in _svc.Data.Items.OrderBy(i => _svc.CategoryOrder(i.CategoryId)))
            {
                ItemChecks.Add(new ItemCheck(
                    item.Id,
                    item.Name,
                    _svc.FindCategory(item.CategoryId)?.Name ?? UncategorizedName,
                    place.ItemIds.Contains(item.Id),
                    OnItemCheckChanged));
            }
        }
        _loadingChecks = false;
    }

    /// <summary>チェック状態の変更を選択中の狩場へ即保存する。</summary>
    private void OnItemCheckChanged()
    {
        if (_loadingChecks || SelectedPlace == null) return;
        // Replaces the place's item set with every checked entry. It reads ItemChecks rather than
        // the filtered view, so checked items hidden by the text filter are kept.
        _svc.SetPlaceItems(SelectedPlace.Id, ItemChecks.Where(c => c.IsIncluded).Select(c => c.ItemId));
    }

    [RelayCommand]
    private void AddPlace()
    {
        var name = PlaceNameInput.Trim();
        if (name.Length == 0) { StatusMessage = "狩場名を入力してください"; return; }
        if (_svc.Data.Places.Any(m => m.Name == name)) { StatusMessage = $"「{name}」は登録済みです"; return; }
        var place = _svc.AddPlace(name, PlaceKindInput);
        ReloadPlaces(place.Id);
        StatusMessage = $"「{name}」を追加しました。出現アイテムにチェックを入れてください";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedPlace))]
    private void UpdatePlace()
    {
        if (SelectedPlace == null) return;
        var id = SelectedPlace.Id;
        var name = PlaceNameInput.Trim();
        if (name.Length == 0) return;
        // The name is saved before the kind, so when the kind change is refused the new name still
        // remains.
        _svc.RenamePlace(id, name);
        if (!_svc.TrySetPlaceKind(id, PlaceKindInput))
        {
            // Reloads so the list shows the kind that is actually stored.
            ReloadPlaces(id);
            StatusMessage = "同じ日に複数回の記録があるため、MDには変更できません（名前のみ変更しました）";
            return;
        }
        ReloadPlaces(id);
        StatusMessage = "狩場を変更しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedPlace))]
    private void RemovePlace()
    {
        if (SelectedPlace == null) return;
        var name = SelectedPlace.Name;
        _svc.RemovePlace(SelectedPlace.Id);
        // After removal the first remaining place is selected.
        ReloadPlaces(null);
        StatusMessage = $"「{name}」を削除しました（過去の記録は残ります）";
    }

    // ---- アカウント / キャラ ----

    private bool HasSelectedAccount => SelectedAccount != null;
    private bool HasSelectedCharacter => SelectedCharacter != null;

    private void ReloadAccounts(Guid? accountId, Guid? characterId)
    {
        Accounts.Clear();
        foreach (var a in _svc.Data.Accounts) Accounts.Add(new NamedEntry(a.Id, a.Name));
        // Falls back to the first account, which also reloads its characters.
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == accountId) ?? Accounts.FirstOrDefault();
        ReloadCharacters(characterId);
    }

    private void ReloadCharacters(Guid? characterId)
    {
        Characters.Clear();
        // Characters are read from the stored account found by Id, not from the list entry.
        var account = SelectedAccount == null ? null : _svc.Data.Accounts.FirstOrDefault(a => a.Id == SelectedAccount.Id);
        if (account != null) foreach (var c in account.Characters) Characters.Add(new NamedEntry(c.Id, c.Name));
        // Falls back to the first character when the Id is null or gone.
        SelectedCharacter = Characters.FirstOrDefault(c => c.Id == characterId) ?? Characters.FirstOrDefault();
    }

    [RelayCommand]
    private void AddAccount()
    {
        var name = AccountNameInput.Trim();
        if (name.Length == 0) { StatusMessage = "アカウント名を入力してください"; return; }
        var account = _svc.AddAccount(name);
        // Selects the new account, which then has no characters to select.
        ReloadAccounts(account.Id, null);
        StatusMessage = $"アカウント「{name}」を追加しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedAccount))]
    private void RenameAccount()
    {
        if (SelectedAccount == null) return;
        var name = AccountNameInput.Trim();
        if (name.Length == 0) return;
        _svc.RenameAccount(SelectedAccount.Id, name);
        ReloadAccounts(SelectedAccount.Id, SelectedCharacter?.Id);
        StatusMessage = "アカウント名を変更しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedAccount))]
    private void RemoveAccount()
    {
        if (SelectedAccount == null) return;
        // A refusal leaves all data and selections unchanged and is reported only in the status
        // message.
        if (!_svc.TryRemoveAccount(SelectedAccount.Id))
        {
            StatusMessage = "記録があるキャラがいるため削除できません";
            return;
        }
        ReloadAccounts(null, null);
        StatusMessage = "アカウントを削除しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedAccount))]
    private void AddCharacter()
    {
        if (SelectedAccount == null) return;
        var name = CharacterNameInput.Trim();
        if (name.Length == 0) { StatusMessage = "キャラ名を入力してください"; return; }
        var character = _svc.AddCharacter(SelectedAccount.Id, name);
        // If no character is returned, the first existing character is selected instead.
        ReloadCharacters(character?.Id);
        StatusMessage = $"キャラ「{name}」を追加しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedCharacter))]
    private void RenameCharacter()
    {
        if (SelectedCharacter == null) return;
        var name = CharacterNameInput.Trim();
        if (name.Length == 0) return;
        _svc.RenameCharacter(SelectedCharacter.Id, name);
        ReloadCharacters(SelectedCharacter.Id);
        StatusMessage = "キャラ名を変更しました";
    }

    [RelayCommand(CanExecute = nameof(HasSelectedCharacter))]
    private void RemoveCharacter()
    {
        if (SelectedCharacter == null) return;
        // As with accounts, a refusal changes nothing.
        if (!_svc.TryRemoveCharacter(SelectedCharacter.Id))
        {
            StatusMessage = "このキャラには記録があるため削除できません";
            return;
        }
        ReloadCharacters(null);
        StatusMessage = "キャラを削除しました";
    }
}
