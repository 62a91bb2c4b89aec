/*
 * Shows an IMGUI list of the local player's droppable items and turns the choice into a
 * selrivo_drop console command. Install adds one disabled component and hooks PollKey to
 * RoR2Application.onUpdate, so the toggle key is still watched while Update and OnGUI are off.
 * Open and Close switch the component on and off together with _open. While open, Update handles
 * the arrow and Enter keys, re-reads the inventory every RefreshSeconds, and closes the screen
 * when the run or the drop feature goes away. OnGUI only draws what _items, _selected, _amount and
 * _status hold, and OpenWith, the console entry point, also preselects an item by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using static SelriVo.Core.Helluva.DropRules;

namespace SelriVo;

/// <summary>
/// Tela de soltar itens (tecla Drop.MenuKey ou <c>selrivo_drop_menu [nome]</c>): lista os itens do jogador
/// local que o selrivo_drop aceita; ↑/↓ escolhe, ←/→ muda a quantidade (até Drop.MaxPerCommand), Enter solta
/// e a tecla fecha. Quem solta é o host: a tela só envia o comando selrivo_drop.
/// </summary>
internal sealed class DropMenu : MonoBehaviour
{
    /// <summary>
    /// The list is re-read at most every 0.25 s of unscaled time while the screen is open, so it
    /// still follows the inventory when the game's time scale is zero.
    /// </summary>
    private const float RefreshSeconds = 0.25f;
    /// <summary>
    /// At most this many rows are drawn; longer lists scroll in OnGUI so the chosen row stays in
    /// view.
    /// </summary>
    private const int VisibleRows = 12;

    private static ConfigEntry<string> _key;
    /// <summary>
    /// The single component that the static entry points (IsOpen, OpenWith, PollKey) work through;
    /// it is null until Install runs.
    /// </summary>
    private static DropMenu _instance;
    private KeyCode _keyCode = KeyCode.F7;
    private bool _open;
    private int _selected;
    private int _amount = 1;
    private float _refreshAt;
    private string _status = "";
    /// <summary>
    /// Droppable items with their permanent counts, in acquisition order; _selected indexes this
    /// list and is kept in range by Refresh.
    /// </summary>
    private readonly List<(ItemDef Def, int Owned)> _items = new();
    private GUIStyle _panel, _head, _row, _rowSelected, _small;

    /// <summary>Input is reserved to this screen while it is open (StatsPanel won't open its table).</summary>
    public static bool IsOpen => _instance && _instance._open;

    /// <summary>
    /// A second call returns at once, so only the first host and key are ever used. The key is
    /// polled from RoR2Application.onUpdate because the component's own Update stops while it is
    /// disabled.
    /// </summary>
    public static void Install(GameObject host, ConfigEntry<string> key)
    {
        if (_instance)
        {
            return;
        }

        _key = key;
        _instance = host.AddComponent<DropMenu>();
        // Update and OnGUI only run while the screen is open.
        _instance.enabled = false;
        _instance.ParseKey();
        key.SettingChanged += (_, _) => _instance.ParseKey();
        RoR2Application.onUpdate += PollKey;
    }

    private void ParseKey()
    {
        // Key names are matched without regard to case. A failed parse leaves _keyCode at the
        // enum's default, so it is set back to F7 here.
        if (!Enum.TryParse(_key.Value, true, out _keyCode))
        {
            _keyCode = KeyCode.F7;
        }
    }

    /// <summary>Opens the screen with the item named by <paramref name="name"/> chosen (empty: the first one).</summary>
    public static string OpenWith(string name)
    {
        if (!_instance)
        {
            return Loc.T("The drop screen is not installed.", "A tela de soltar itens não está instalada.");
        }

        // Open resets the selection and amount even when the screen is already open, and its
        // refusal text is returned as the command's answer.
        var refused = _instance.Open();
        if (refused != null)
        {
            return refused;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return Loc.T("Drop screen open.", "Tela de soltar itens aberta.");
        }

        // -2 means several items contain the text and -1 means none do; in both cases the first
        // item stays chosen.
        int found = _instance.Find(name.Trim());
        if (found == -2)
        {
            return Loc.T($"Drop screen open; '{name}' is ambiguous.", $"Tela de soltar itens aberta; '{name}' é ambíguo.");
        }

        if (found < 0)
        {
            return Loc.T($"Drop screen open; none of your items match '{name}'.", $"Tela de soltar itens aberta; nenhum item seu combina com '{name}'.");
        }

        _instance._selected = found;
        _instance._amount = 1;
        return Loc.T($"Drop screen open: {Display(_instance._items[found].Def)}.", $"Tela de soltar itens aberta: {Display(_instance._items[found].Def)}.");
    }

    /// <summary>
    /// Runs every frame whether or not the screen is open. A refusal from Open is ignored here, so
    /// the key silently does nothing outside a run, and exceptions are only logged so they cannot
    /// escape into the game's update loop.
    /// </summary>
    private static void PollKey()
    {
        try
        {
            if (!_instance || !Input.GetKeyDown(_instance._keyCode))
            {
                return;
            }

            if (_instance._open)
            {
                _instance.Close();
            }
            else
            {
                _instance.Open();
            }
        }
        catch (Exception ex)
        {
            Diag.Log?.LogWarning($"[Drop] falha na tecla: {ex.Message}");
        }
    }

    /// <summary>
    /// Null when the plugin instance is gone or has no DropFeature, which Open and Update treat as
    /// drop being off.
    /// </summary>
    private static DropFeature Dropper() =>
        Plugin.Instance ? Plugin.Instance.Features.OfType<DropFeature>().FirstOrDefault() : null;

    /// <summary>
    /// Only the first local user is used, so with split-screen players the screen lists the first
    /// player's items.
    /// </summary>
    private static CharacterMaster LocalMaster() => LocalUserManager.GetFirstLocalUser()?.cachedMaster;

    private static string Display(ItemDef d) => Language.GetString(d.nameToken);

    /// <summary>Null when the screen opened; otherwise why it did not.</summary>
    private string Open()
    {
        // The checks run in this order, so with drop disabled the player is told that even outside
        // a run.
        if (Dropper() is not { Enabled: true })
        {
            return Loc.T("Drop is off (Drop.Enabled=false).", "Drop desligado (Drop.Enabled=false).");
        }

        if (!Run.instance || !LocalMaster())
        {
            return Loc.T("The drop screen only opens during a run.", "A tela de soltar itens só abre durante uma run.");
        }

        if (StatsPanel.IsOpen)
        {
            return Loc.T("Close the status table first.", "Feche a tabela de status antes.");
        }

        _open = true;
        // Enabling the component starts Update and OnGUI, and Refresh fills the list at once so
        // the first frame already has rows.
        enabled = true;
        _selected = 0;
        _amount = 1;
        _status = "";
        Refresh();
        return null;
    }

    private void Close()
    {
        _open = false;
        enabled = false;
    }

    /// <summary>Exact internal or display name first, then a unique substring; -1 none, -2 ambiguous.</summary>
    private int Find(string q)
    {
        // An exact match on the internal or display name returns at once, even after earlier
        // substring hits. Substring hits go -1 to the first index, then to -2 on a second hit,
        // where they stay. Example: a query contained in items 2 and 5 gives 2, then -2; an exact
        // match at item 7 still returns 7.
        int hit = -1;
        for (int i = 0; i < _items.Count; i++)
        {
            var d = _items[i].Def;
            if (string.Equals(d.name, q, StringComparison.OrdinalIgnoreCase) || string.Equals(Display(d), q, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }

            if (d.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || Display(d).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                hit = hit == -1 ? i : -2;
            }
        }

        return hit;
    }

    /// <summary>Re-reads the local player's droppable items, keeping the chosen item when it is still there.</summary>
    private void Refresh()
    {
        // The chosen item is kept by its definition, since its index can change when the list is
        // rebuilt.
        var keep = _selected >= 0 && _selected < _items.Count ? _items[_selected].Def : null;
        _items.Clear();
        var master = LocalMaster();
        var inv = master ? master.inventory : null;
        if (inv)
        {
            // Same rule as selrivo_drop: droppable and owned permanently, in acquisition order.
            foreach (ItemIndex i in inv.itemAcquisitionOrder)
            {
                ItemDef d = ItemCatalog.GetItemDef(i);
                // Only permanent stacks count here, so temporary or rented stacks never make an
                // item appear or raise its count.
                int owned = inv.GetItemCountPermanent(i);
                if (DropFeature.Droppable(d) && owned > 0)
                {
                    _items.Add((d, owned));
                }
            }
        }

        int at = keep ? _items.FindIndex(e => e.Def == keep) : -1;
        // If the chosen item is gone, the old index is clamped instead. Example: 5 items with
        // index 4 chosen, rebuilt to 3 items without it, gives index 2; an empty list gives 0.
        _selected = at >= 0 ? at : Math.Clamp(_selected, 0, Math.Max(0, _items.Count - 1));
        // The amount always stays at least 1 even when nothing can be dropped; Drop checks the
        // real limit again.
        _amount = Math.Clamp(_amount, 1, Math.Max(1, MaxAmount()));
    }

    /// <summary>Most units of the chosen item one command can drop (0 with nothing to drop).</summary>
    private int MaxAmount()
    {
        if (_selected < 0 || _selected >= _items.Count)
        {
            return 0;
        }

        var feature = Dropper();
        // Without the feature, 0 is passed as the per-command limit.
        return ClampCount(int.MaxValue, _items[_selected].Owned, feature != null ? feature.MaxPerCommand : 0);
    }

    private void Update()
    {
        if (!_open)
        {
            return;
        }

        // The screen closes itself when the run ends or drop is switched off while it is open.
        if (!Run.instance || Dropper() is not { Enabled: true })
        {
            Close();
            return;
        }

        try
        {
            // Keys are handled only with a non-empty list, which is what lets Drop index _items
            // without a check; the else-if chain handles one key per frame.
            if (_items.Count > 0)
            {
                if (Input.GetKeyDown(KeyCode.UpArrow))
                {
                    // Adding Count keeps the dividend non-negative so the choice wraps. Example: 5
                    // items, index 0, up gives (0 + 5 - 1) % 5 = 4.
                    _selected = (_selected + _items.Count - 1) % _items.Count;
                    _amount = 1;
                }
                else if (Input.GetKeyDown(KeyCode.DownArrow))
                {
                    _selected = (_selected + 1) % _items.Count;
                    _amount = 1;
                }
                else if (Input.GetKeyDown(KeyCode.LeftArrow))
                {
                    _amount = Math.Max(1, _amount - 1);
                }
                else if (Input.GetKeyDown(KeyCode.RightArrow))
                {
                    // Capped at the current MaxAmount, but never below 1.
                    _amount = Math.Min(Math.Max(1, MaxAmount()), _amount + 1);
                }
                else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    Drop();
                }
            }

            // The timer is also reset to 0 by Drop, which forces a re-read on the next frame.
            if (Time.unscaledTime >= _refreshAt)
            {
                _refreshAt = Time.unscaledTime + RefreshSeconds;
                Refresh();
            }
        }
        catch (Exception ex)
        {
            // Any failure while handling keys or refreshing closes the screen rather than failing
            // again every frame.
            Close();
            Diag.Log?.LogWarning($"[Drop] falha na tela: {ex.Message}");
        }
    }

    /// <summary>Sends selrivo_drop for the chosen item; the host checks the inventory and drops.</summary>
    private void Drop()
    {
        var (def, owned) = _items[_selected];
        var feature = Dropper();
        // The amount is clamped again against the stored count and the current limit, because both
        // can change between refreshes.
        int count = ClampCount(_amount, owned, feature != null ? feature.MaxPerCommand : 0);
        if (count <= 0)
        {
            _status = Loc.T("Nothing to drop (Drop.MaxPerCommand = 0?).", "Nada para soltar (Drop.MaxPerCommand = 0?).");
            return;
        }

        var user = LocalUserManager.GetFirstLocalUser();
        // The internal item name is sent, not the display name, so the command has no spaces in
        // the item argument; the host checks ownership and does the drop.
        RoR2.Console.instance.SubmitCmd(user?.currentNetworkUser, $"selrivo_drop {def.name} {count}");
        _status = Loc.T($"Dropping {count}x {Display(def)}.", $"Soltando {count}x {Display(def)}.");
        _amount = 1;
        // The list is read again on the next frame, after the host has removed the items.
        _refreshAt = 0f;
    }

    private void OnGUI()
    {
        if (!_open)
        {
            return;
        }

        // Styles are built on the first OnGUI call because GUI.skin can only be read from inside
        // OnGUI.
        if (_head == null)
        {
            _head = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, wordWrap = false };
            _head.normal.textColor = StatsPanel.HeadColor;
            _row = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = false };
            _row.normal.textColor = StatsPanel.TextColor;
            _rowSelected = new GUIStyle(_row) { fontStyle = FontStyle.Bold };
            _rowSelected.normal.textColor = Color.white;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
            _small.normal.textColor = StatsPanel.HintColor;
            _panel = StatsPanel.Frame("panel", 30);
        }

        // Same scale as the status table: from 1080p, never below 0.8.
        float scale = Mathf.Max(0.8f, Screen.height / 1080f);
        // The old GUI matrix is restored at the end so other IMGUI drawing is not scaled.
        var old = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        // The screen size is given in scaled units. Example: at 3840x2160 the scale is 2, so the
        // layout sees a 1920x1080 screen.
        float screenW = Screen.width / scale, screenH = Screen.height / scale;

        const float width = 720f, rowH = 32f, head = 76f;
        // An empty list still reserves one row for its message. Example: 5 items give 76 + 5 * 32
        // + 100 = 336 units of height.
        int rows = Math.Max(1, Math.Min(VisibleRows, _items.Count));
        float height = head + rows * rowH + 100f;
        // Centred on screen, but the top edge never goes above 20 units.
        var r = new Rect((screenW - width) / 2f, Mathf.Max(20f, (screenH - height) / 2f), width, height);
        GUI.Box(r, GUIContent.none, _panel);
        GUI.Label(new Rect(r.x + 24f, r.y + 20f, width - 48f, 36f), Loc.T("DROP ITEMS", "SOLTAR ITENS"), _head);

        float y = r.y + head;
        if (_items.Count == 0)
        {
            GUI.Label(new Rect(r.x + 24f, y, width - 48f, rowH), Loc.T("You have no items that can be dropped.", "Você não tem itens que possam ser soltos."), _row);
        }
        else
        {
            // A window of rows that keeps the chosen item in view.
            int first = Math.Clamp(_selected - VisibleRows / 2, 0, Math.Max(0, _items.Count - VisibleRows));
            // Example with 30 items: index 20 gives first = clamp(14, 0, 18) = 14 and rows 14 to
            // 25; index 2 gives 0; index 29 gives 18.
            for (int i = first; i < first + rows; i++)
            {
                var (def, owned) = _items[i];
                bool chosen = i == _selected;
                // Only the chosen row shows the pending amount in brackets after the owned count.
                string text = (chosen ? "> " : "   ") + Display(def) + " x" + owned + (chosen ? "   [" + _amount + "]" : "");
                GUI.Label(new Rect(r.x + 24f, y, width - 48f, rowH), text, chosen ? _rowSelected : _row);
                y += rowH;
            }
        }

        // The status line shows the result of the last Enter press until the screen is opened
        // again.
        GUI.Label(new Rect(r.x + 24f, r.yMax - 92f, width - 48f, 28f), _status, _small);
        GUI.Label(new Rect(r.x + 24f, r.yMax - 60f, width - 48f, 48f),
            Loc.T($"↑/↓ choose · ←/→ amount · Enter drops · {_key.Value} closes",
                  $"↑/↓ escolhe · ←/→ quantidade · Enter solta · {_key.Value} fecha"), _small);
        GUI.matrix = old;
    }
}
