// Stand-in for the game's UI: the UI root, the game UI with its storage and assembler windows, buttons, tips, the recipe picker, sound and render hooks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The game's base for UI windows: _OnCreate once, _OnOpen/_OnClose as the window shows or hides.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool active => gameObject.activeSelf;

    public void _Open() { gameObject.SetActive(true); _OnOpen(); }

    public void _Close()
    {
        if (!gameObject.activeSelf) return;
        gameObject.SetActive(false);
        _OnClose();
    }

    protected virtual void _OnOpen() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void _OnClose() { }

    protected static T Child<T>(Transform parent, string name) where T : MonoBehaviour
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.SetActive(false);
        return go.AddComponent<T>();
    }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    /// <summary>Host: the game builds its UI when a session starts.</summary>
    public static void CreateGameUI()
    {
        if (instance == null) instance = new GameObject("UI Root").AddComponent<UIRoot>();
        var go = new GameObject("Game UI");
        go.transform.SetParent(instance.transform, false);
        instance.uiGame = go.AddComponent<UIGame>();
        instance.uiGame._OnCreate();
    }

    /// <summary>Each engine frame the UI root updates the game UI.</summary>
    private void Update()
    {
        if (uiGame != null && GameMain.data != null) uiGame._OnUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseGameUI()
    {
        if (uiGame == null) return;
        uiGame.ShutAllFunctionWindow();
        UnityEngine.Object.Destroy(uiGame.gameObject);
        uiGame = null;
    }
}

public class UIGame : ManualBehaviour
{
    public UIStorageWindow storageWindow;
    public UIAssemblerWindow assemblerWindow;
    public UIBuildMenu buildMenu;
    public bool inventoryOpened;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnCreate()
    {
        storageWindow = Child<UIStorageWindow>(transform, "Storage Window");
        assemblerWindow = Child<UIAssemblerWindow>(transform, "Assembler Window");
        assemblerWindow.windowTrans = assemblerWindow.gameObject.AddComponent<RectTransform>();
        buildMenu = Child<UIBuildMenu>(transform, "Build Menu");
        buildMenu._OnCreate();
    }

    /// <summary>
    /// Empty in this stub, so the game UI does no per-frame work.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        // The game opens the window of the inspected building: its storage or assembler window.
        if (objType != EObjectType.Entity || objId <= 0) { ShutAllFunctionWindow(); return; }
        PlanetFactory f = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
        if (f == null || objId >= f.entityCursor) return;
        if (f.entityPool[objId].assemblerId > 0)
        {
            assemblerWindow.assemblerId = f.entityPool[objId].assemblerId;
            OpenAssemblerWindow();
        }
        else if (f.entityPool[objId].storageId > 0)
        {
            storageWindow.storageId = f.entityPool[objId].storageId;
            OpenStorageWindow();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutAllFunctionWindow()
    {
        storageWindow._Close();
        assemblerWindow._Close();
        inventoryOpened = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutInventoryConflictsWindows() { assemblerWindow._Close(); }

    public void OpenPlayerInventory() { ShutInventoryConflictsWindows(); inventoryOpened = true; }

    public void OpenStorageWindow()
    {
        storageWindow._Open();
        storageWindow.OnStorageIdChange();
    }

    public void ShutStorageWindow() { storageWindow._Close(); }

    public void OpenAssemblerWindow()
    {
        assemblerWindow._Open();
        assemblerWindow.OnAssemblerIdChange();
    }
}

public class UIStorageWindow : ManualBehaviour
{
    public int storageId;

    public StorageComponent storage
    {
        get
        {
            PlanetFactory f = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            return f != null && storageId > 0 && storageId < f.factoryStorage.storagePool.Length ? f.factoryStorage.storagePool[storageId] : null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStorageIdChange() { }

    private void FilterButtonClick(int index, int itemId)
    {
        StorageComponent s = storage;
        if (s == null) return;
        s.type = EStorageType.Filtered;
        for (int g = index * s.size / 4; g < (index + 1) * s.size / 4; g++) s.SetFilterDirect(g, itemId, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFilterButton0Click(int obj) { FilterButtonClick(0, obj); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFilterButton1Click(int obj) { FilterButtonClick(1, obj); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFilterButton2Click(int obj) { FilterButtonClick(2, obj); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFilterButton3Click(int obj) { FilterButtonClick(3, obj); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBansSliderValueChange(float value)
    {
        StorageComponent s = storage;
        if (s != null) s.SetBans(s.size - (int)value);
    }

    /// <summary>Sort: gathers each item's stock into the first grids.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSortClick()
    {
        StorageComponent s = storage;
        if (s == null) return;
        var items = new List<int>();
        var counts = new Dictionary<int, int>();
        for (int g = 0; g < s.size; g++)
        {
            int id = s.grids[g].itemId;
            if (id <= 0 || s.grids[g].count <= 0) continue;
            if (!counts.ContainsKey(id)) { items.Add(id); counts[id] = 0; }
            counts[id] += s.TakeItem(id, s.grids[g].count, out _);
        }
        foreach (int id in items) s.AddItem(id, counts[id], 0, out _);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnClose() { }
}

public class UIAssemblerWindow : ManualBehaviour
{
    public int assemblerId;
    public RectTransform windowTrans;

    /// <summary>
    /// Empty in this stub, so the window never loads the assembler's recipe or state when its ID
    /// changes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAssemblerIdChange() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnClose() { }
}

public class UIButton : MonoBehaviour, IPointerClickHandler
{
    public class Transition
    {
        public Graphic target;
        public Color normalColor = Color.white, mouseoverColor = Color.white, pressedColor = Color.white;
    }

    public class TipSettings { }

    public Transition[] transitions;
    public TipSettings tips;
    public Button button;
    public int data;
    public event Action<int> onClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) onClick?.Invoke(data);
    }

    /// <summary>Shows each transition's normal colour on its target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (transitions == null) return;
        for (int i = 0; i < transitions.Length; i++)
            if (transitions[i].target != null) transitions[i].target.color = transitions[i].normalColor;
    }
}

public class UIBuildMenu : ManualBehaviour
{
    public Image[] childBgs;
    public Image[] childIcons;
    public Text[] childNumTexts;
    public UIButton[] childButtons;

    /// <summary>Builds the category row; the blueprint panel leaves some array slots unset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnCreate()
    {
        childBgs = new Image[12];
        childIcons = new Image[12];
        childNumTexts = new Text[12];
        childButtons = new UIButton[12];
        for (int i = 0; i < 10; i++)
        {
            var go = new GameObject("button-" + i);
            go.transform.SetParent(transform, false);
            childBgs[i] = go.AddComponent<Image>();
            childButtons[i] = go.AddComponent<UIButton>();
            childButtons[i].transitions = new UIButton.Transition[1];
        }
    }
}

public class UIInserterBuildTip : ManualBehaviour
{
    public GameObject filterGroup;
    public RectTransform filterTrans;
    public Image iconImageProto;
    private List<int> filterItems = new List<int>();
    private List<Image> iconImages = new List<Image>();
    public int selectedIndex, selectedFilter, tryFindFilter;

    /// <summary>The tip lists the products of the entity the inserter will put into.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOutputEntity(int entityId)
    {
        filterItems.Clear();
        PlanetFactory f = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
        if (f == null || entityId <= 0 || entityId >= f.entityCursor) return;
        int a = f.entityPool[entityId].assemblerId;
        if (a > 0 && f.factorySystem.assemblerPool[a].recipeId > 0)
            filterItems.AddRange(f.factorySystem.assemblerPool[a].recipeExecuteData.products);
    }
}

public class UIRecipePicker : ManualBehaviour
{
    private static Action<RecipeProto> onReturn;
    public static bool isOpened { get; private set; }

    /// <summary>
    /// The pos and filter arguments are ignored here, and no window is shown. Only the callback is
    /// kept until Pick or Close.
    /// </summary>
    public static void Popup(Vector2 pos, Action<RecipeProto> _onReturn, ERecipeType filter)
    {
        onReturn = _onReturn;
        isOpened = true;
    }

    public static void Close() { isOpened = false; onReturn = null; }

    /// <summary>Host: the player picks a recipe in the open picker.</summary>
    public static void Pick(RecipeProto recipe)
    {
        Action<RecipeProto> cb = onReturn;
        Close();
        cb?.Invoke(recipe);
    }
}

public static class UIRealtimeTip
{
    public static string lastTip;

    /// <summary>
    /// This stub only stores the text in lastTip and ignores sound and style. The game shows the
    /// tip on screen.
    /// </summary>
    public static void Popup(string tip, bool sound = true, int style = 0) { lastTip = tip; }
}

public static class UIItemup
{
    public static readonly List<KeyValuePair<int, int>> ups = new List<KeyValuePair<int, int>>();

    /// <summary>
    /// Gains are only recorded in the ups list here. The game shows them as on-screen item notices.
    /// </summary>
    public static void Up(int itemId, int count) { ups.Add(new KeyValuePair<int, int>(itemId, count)); }

    public static void ForceResetAllGets() { ups.Clear(); }
}

public class VFAudio
{
    public string name;

    /// <summary>
    /// No sound is loaded or played in this stub, and every argument except name is ignored.
    /// </summary>
    public static VFAudio Create(string name, Transform follow, Vector3 pos, bool play, int channel = 0, int index = -1, long playTime = -1L)
    {
        return new VFAudio { name = name };
    }
}

public class EntitySignRenderer
{
    /// <summary>
    /// The body is empty in this stub, so no entity signs are drawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw() { }
}

public class FactoryModel
{
    /// <summary>
    /// The body is empty in this stub, so no building instances are rendered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawInstancedBatches() { }
}
