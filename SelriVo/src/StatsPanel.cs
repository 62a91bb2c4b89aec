/*
 * Shows player stats behind one configurable key that cycles through three modes: off, a stat bar
 * on the local player's HUD, and a centered table of every player. Install adds a single component
 * and hooks PollKey to RoR2Application.onUpdate. PollKey changes the mode through SetMode, which
 * enables the component and loads the icons on first use. Update calls Refresh at most every
 * quarter second to turn live character data into preformatted Entry strings. In bar mode
 * UpdateBar pushes those strings into a StatsBar, and in table mode OnGUI draws them. Leaving the
 * run or any refresh error switches back to off.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace SelriVo;

/// <summary>Painel de status dos jogadores com uma chave: <b>OFF</b> → <b>eu</b> (uma barra fina no
/// HUD) → <b>TODOS</b> (tabela com os mesmos ícones) → OFF. Vida · velocidade · dano · regen ·
/// armadura · nível · velocidade de ataque. No TODOS, o resumo da tormenta aparece abaixo dos
/// jogadores quando houver.</summary>
internal sealed class StatsPanel : MonoBehaviour
{
    /// <summary>
    /// Measured against Time.unscaledTime, so the interval does not depend on the game's time
    /// scale.
    /// </summary>
    private const float RefreshSeconds = 0.25f;

    /// <summary>
    /// PollKey advances with (mode + 1) % 3, so these values must stay 0, 1, 2 in cycling order.
    /// </summary>
    private const int Closed = 0;
    private const int Mine = 1;
    private const int All = 2;

    /// <summary>
    /// OnGUI steps each row by 142, which leaves a 10-pixel gap below each 132-pixel card.
    /// </summary>
    private const float CardH = 132f;
    private const float Portrait = 104f;

    /// <summary>
    /// Static so the static PollKey and the SettingChanged handler can reach the key and the single
    /// instance.
    /// </summary>
    private static ConfigEntry<string> _key;
    private KeyCode _keyCode = KeyCode.F8;
    private static StatsPanel _instance;
    private int _mode;
    private float _refreshAt;

    /// <summary>
    /// Refresh formats every value as text, so OnGUI and the bar only draw strings; a default Entry
    /// has a null Name, which UpdateBar reads as "no local master".
    /// </summary>
    private struct Entry
    {
        public string Name;
        public string Health, Speed, Damage, Regen, Armor, Level, AttackSpeed;
        public Texture Portrait;
        public bool Me;
    }

    private Entry _mine;
    /// <summary>
    /// An empty string means there is no tempest summary, and OnGUI then reserves no height for
    /// that section.
    /// </summary>
    private string _tempest = "";
    private string _hint = "";
    private readonly List<Entry> _all = new();
    private readonly StringBuilder _sb = new(256);
    /// <summary>
    /// Built once on the first OnGUI call in table mode, because GUI.skin is only usable inside
    /// OnGUI.
    /// </summary>
    private GUIStyle _value, _label, _name, _head, _small, _panel, _card, _cardMe, _slot;
    /// <summary>
    /// Loaded once for all instances; SetMode uses a null _health to detect that the icons are not
    /// loaded yet.
    /// </summary>
    private static Texture _health, _speed, _damage, _regen, _armor, _level, _attackSpeed, _players;
    private StatsBar _bar;
    private static Sprite _panelSprite;

    internal static readonly Color HeadColor = new(0.45f, 0.78f, 0.95f);
    internal static readonly Color TextColor = new(0.85f, 0.88f, 0.92f);
    internal static readonly Color HintColor = new(0.55f, 0.6f, 0.68f);
    /// <summary>
    /// Reused for every prefix measurement in Stat, so no new GUIContent is created each frame.
    /// </summary>
    private readonly GUIContent _measure = new();

    public static void Install(GameObject host, ConfigEntry<string> key)
    {
        // Repeated calls do nothing, so at most one component and one set of handlers exist.
        if (_instance)
        {
            return;
        }

        _key = key;
        _instance = host.AddComponent<StatsPanel>();
        // Starts disabled so Update and OnGUI stay idle until a key press picks a mode.
        _instance.enabled = false;
        _instance.ParseKey();
        // Reparses when the config entry changes, so a new key works without a restart.
        key.SettingChanged += (_, _) => _instance.ParseKey();
        RoR2Application.onUpdate += PollKey;
    }

    private void ParseKey()
    {
        // Parsing ignores case, so "f9" gives F9; any value that does not parse falls back to F8.
        if (!Enum.TryParse(_key.Value, true, out _keyCode))
        {
            _keyCode = KeyCode.F8;
        }
    }

    /// <summary>Polled from RoR2Application.onUpdate so it works in the menu (Update doesn't).</summary>
    private static void PollKey()
    {
        try
        {
            if (!_instance || !Input.GetKeyDown(_instance._keyCode))
            {
                return;
            }

            // fora de uma run o único estado é desligado (eu/todos precisam do painel in-game)
            var next = Run.instance ? (_instance._mode + 1) % 3 : Closed;
            // When DropMenu is open, a press that would open the table is dropped and the mode
            // stays as it was, so the two overlays never show together.
            if (next == All && DropMenu.IsOpen)
            {
                return;
            }

            _instance.SetMode(next);
        }
        catch (Exception ex)
        {
            Diag.Log?.LogWarning($"[Stats] falha na tecla: {ex.Message}");
        }
    }

    /// <summary>
    /// True only for the table, not for the HUD bar.
    /// </summary>
    public static bool IsOpen => _instance && _instance._mode == All;

    private void SetMode(int mode)
    {
        _mode = mode;
        enabled = mode != Closed;
        // Resetting the deadline makes the next Update refresh at once instead of showing stale or
        // empty data.
        _refreshAt = 0f;
        if (mode != Mine)
        {
            // Outside bar mode the bar is only hidden, not destroyed, so UpdateBar can reuse it
            // later.
            _bar?.SetActive(false);
        }

        if (mode != Closed && !_health)
        {
            _health = Icon("health");
            _speed = Icon("speed");
            _damage = Icon("damage");
            _regen = Icon("regen");
            _armor = Icon("armor");
            _level = Icon("level");
            _attackSpeed = Icon("attackspeed");
        }
    }

    private static Texture Icon(string name) =>
        TitheArtifact.LoadIcon($"stat_{name}.png", new Color32(200, 200, 200, 255)).texture;

    private void Update()
    {
        if (_mode == Closed)
        {
            return;
        }

        // Leaving the run while the panel is open closes it, because every data source below needs
        // Run.instance.
        if (!Run.instance)
        {
            SetMode(Closed); // saiu da run com o painel aberto: some
            return;
        }

        if (Time.unscaledTime < _refreshAt)
        {
            return;
        }

        // The next deadline is set before Refresh, so a refresh that throws still counts as an
        // attempt.
        _refreshAt = Time.unscaledTime + RefreshSeconds;
        try
        {
            Refresh();
        }
        catch (Exception ex)
        {
            SetMode(Closed); // problema num objeto é técnico; o jogo segue fora de um painel quebrado
            Diag.Log?.LogWarning($"[Stats] falha: {ex.Message}");
        }
    }

    /// <summary>
    /// ShortNumber.Format receives true when the language is not Portuguese.
    /// </summary>
    private static string N(double v) => SelriVo.Core.Stats.ShortNumber.Format(v, !Loc.IsPt);

    private static Entry Read(CharacterMaster m, bool me)
    {
        var body = m.GetBody();
        var e = new Entry { Name = Util.GetBestMasterName(m), Me = me };
        var prefab = m.bodyPrefab ? m.bodyPrefab.GetComponent<CharacterBody>() : null;
        // Uses the live body's portrait and falls back to the prefab's, so dead players still get
        // a picture.
        e.Portrait = body ? body.portraitIcon : prefab ? prefab.portraitIcon : null;
        // A master without a body is shown as dead, with a dash in each of the other six stats.
        if (!body)
        {
            e.Health = Loc.T("dead", "morto");
            e.Speed = e.Damage = e.Regen = e.Armor = e.Level = e.AttackSpeed = "—";
            return e;
        }

        var hc = body.healthComponent;
        float move = body.moveSpeed;
        // A missing healthComponent shows 0 as current health next to the body's max health.
        e.Health = $"{N(hc ? hc.health : 0)}/{N(body.maxHealth)}";
        e.Speed = move.ToString("0.#", Loc.IsPt ? Loc.PtCulture : Loc.EnCulture);
        e.Damage = N(body.damage);
        e.Regen = $"{N(body.regen)}/s";
        e.Armor = body.armor.ToString("0");
        e.Level = body.level.ToString("0");
        // Up to two decimals plus an "x", so 1.5 becomes "1.5x" and 2 becomes "2x".
        e.AttackSpeed = body.attackSpeed.ToString("0.##", Loc.IsPt ? Loc.PtCulture : Loc.EnCulture) + "x";
        return e;
    }

    private void Refresh()
    {
        var user = LocalUserManager.GetFirstLocalUser();
        var mine = user?.cachedMaster;
        // Bar mode reads only the local master; with none, _mine becomes default and UpdateBar
        // hides the bar.
        if (_mode == Mine)
        {
            _mine = mine ? Read(mine, true) : default;
            UpdateBar(user);
            return;
        }

        _all.Clear();
        // The list is rebuilt on each refresh, skipping controllers or masters that are gone, and
        // Me marks the local player's card.
        foreach (var pcmc in PlayerCharacterMasterController.instances)
        {
            var m = pcmc ? pcmc.master : null;
            if (m)
            {
                _all.Add(Read(m, m == mine));
            }
        }

        _sb.Clear();
        // AppendSummary reports whether it wrote anything; the section text is kept only when it
        // did.
        _tempest = TempestFeature.AppendSummary(_sb, Loc.IsPt) ? _sb.ToString() : "";
        // Shows the raw config text, so it reads exactly as the user typed it, even if it did not
        // parse.
        _hint = Loc.T($"{_key.Value} closes", $"{_key.Value} fecha");
    }

    /// <summary>Barra fina no HUD do jogador local: os mesmos 7 ícones do painel.</summary>
    private void UpdateBar(LocalUser user)
    {
        HUD hud = null;
        foreach (var h in HUD.readOnlyInstanceList)
        {
            // Takes the HUD that belongs to this local user and whose first skill icon exists, so
            // a HUD still being built is skipped.
            if (h && h.localUserViewer == user && h.skillIcons is { Length: > 0 } && h.skillIcons[0])
            {
                hud = h;
                break;
            }
        }

        if (!hud || _mine.Name == null)
        {
            _bar?.SetActive(false);
            return;
        }

        // When the existing bar is tied to a different HUD, it is destroyed and a new one is built
        // on the current HUD.
        if (_bar == null || !_bar.IsFor(hud))
        {
            _bar?.Destroy();
            if (!_panelSprite)
            {
                var p = (Texture2D)Icon("panel");
                // Nine-slice sprite with 30-pixel borders, so the panel frame keeps its corners
                // when the bar is stretched.
                _panelSprite = Sprite.Create(p, new Rect(0, 0, p.width, p.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(30, 30, 30, 30));
            }

            _bar = new StatsBar(hud, _panelSprite, new[] { _health, _speed, _damage, _regen, _armor, _level, _attackSpeed }, Loc.T("Lvl", "Nvl"));
        }

        _bar.SetActive(true);
        _bar.Set(_mine.Health, _mine.Speed, _mine.Damage, _mine.Regen, _mine.Armor, _mine.Level, _mine.AttackSpeed);
    }

    /// <summary>
    /// A GUIStyle with the named icon as its background and the same border on all four sides, so
    /// the frame stretches without distorting its edges.
    /// </summary>
    internal static GUIStyle Frame(string name, int border) => new()
    {
        normal = { background = (Texture2D)Icon(name) },
        border = new RectOffset(border, border, border, border),
    };

    // cada coluna do painel tem largura proporcional ao card
    private static readonly float[] ColShare = { 0.29f, 0.25f, 0.20f, 0.26f };

    /// <summary>
    /// Draws a 26-pixel icon, an optional measured prefix, then the value; the value gets what
    /// remains before a 12-pixel right margin, but never less than 40 pixels.
    /// </summary>
    private void Stat(float x, float y, float width, Texture icon, string text, string prefix = null)
    {
        float right = x + width - 12f;
        if (icon)
        {
            GUI.DrawTexture(new Rect(x, y + 4f, 26f, 26f), icon, ScaleMode.ScaleToFit);
        }

        x += 36f;
        if (prefix != null)
        {
            // rótulo medido e desenhado à parte; o valor ocupa o resto da coluna
            _measure.text = prefix;
            float pw = _label.CalcSize(_measure).x + 6f;
            GUI.Label(new Rect(x, y, pw, 34f), prefix, _label);
            x += pw;
        }

        GUI.Label(new Rect(x, y, Mathf.Max(40f, right - x), 34f), text, _value);
    }

    /// <summary>
    /// With the fixed table sizes the stats rect is 1042 wide, giving columns of about 302, 260,
    /// 208 and 271; attack speed alone fills the top row of the fourth column.
    /// </summary>
    private void Stats(Rect r, in Entry e)
    {
        // 7 estatísticas em duas linhas dentro do card, em colunas proporcionais ao card
        float w0 = r.width * ColShare[0], w1 = r.width * ColShare[1], w2 = r.width * ColShare[2], w3 = r.width * ColShare[3];
        float x1 = r.x + w0,  x2 = x1 + w1,  x3 = x2 + w2;
        // For the 92-pixel rect, the rows start 10 and 48 pixels down, and each row is 34 pixels
        // tall.
        float y1 = r.y + r.height / 2f - 36f, y2 = r.y + r.height / 2f + 2f;
        Stat(r.x, y1, w0, _health,      e.Health,      Loc.T("Health:", "Vida:"));
        Stat(r.x, y2, w0, _speed,       e.Speed,       Loc.T("Speed:", "Velocidade:"));
        Stat(x1,  y1, w1, _damage,      e.Damage,      Loc.T("Damage:", "Dano:"));
        Stat(x1,  y2, w1, _regen,       e.Regen,       Loc.T("Regen:", "Regeneração:"));
        Stat(x2,  y1, w2, _armor,       e.Armor,       Loc.T("Armor:", "Armadura:"));
        Stat(x2,  y2, w2, _level,       e.Level,       Loc.T("Level:", "Nível:"));
        Stat(x3,  y1, w3, _attackSpeed, e.AttackSpeed, Loc.T("Attack speed:", "Vel. de ataque:"));
    }

    private void OnGUI()
    {
        if (_mode != All)
        {
            return;
        }

        if (_value == null)
        {
            _value = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
            };
            _value.normal.textColor = Color.white;
            _label = new GUIStyle(_value) { fontStyle = FontStyle.Normal };
            _label.normal.textColor = TextColor;
            _name = new GUIStyle(_value) { fontSize = 21 };
            _head = new GUIStyle(_value) { fontSize = 26 };
            _head.normal.textColor = HeadColor;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
            _small.normal.textColor = HintColor;
            _panel = Frame("panel", 30);
            _card = Frame("card", 16);
            _cardMe = Frame("card_me", 16);
            _slot = Frame("slot", 12);
            _players = Icon("players");
        }

        // escala a partir de 1080p com piso 0.8; as coordenadas da tela dividem pela escala
        float scale = Mathf.Max(0.8f, Screen.height / 1080f);
        var old = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        float screenW = Screen.width / scale, screenH = Screen.height / scale;

        const float width = 1240f, rowH = 142f, head = 76f;
        float tempestH = _tempest.Length > 0 ? 74f : 0f;
        // Example: three players and no tempest give 76 + 3 × 142 + 0 + 40 = 542 units.
        float height = head + _all.Count * rowH + tempestH + 40f;
        // Centered on both axes, but the top edge stays at least 20 units from the top of the
        // screen.
        var r = new Rect((screenW - width) / 2f, Mathf.Max(20f, (screenH - height) / 2f), width, height);
        GUI.Box(r, GUIContent.none, _panel);
        if (_players)
        {
            GUI.DrawTexture(new Rect(r.x + 22f, r.y + 18f, 40f, 40f), _players, ScaleMode.ScaleToFit);
        }

        GUI.Label(new Rect(r.x + 74f, r.y + 20f, width - 100f, 36f), Loc.T("PLAYERS IN THE RUN", "JOGADORES NA RUN"), _head);

        float y = r.y + 72f;
        for (int i = 0; i < _all.Count; i++)
        {
            var e = _all[i];
            var card = new Rect(r.x + 14f, y, width - 28f, CardH);
            GUI.Box(card, GUIContent.none, e.Me ? _cardMe : _card);
            // retrato só do lado esquerdo, bem centralizado; stats no resto da linha, sem nada colado
            var slot = new Rect(card.x + 18f, card.y + 14f, Portrait, Portrait);
            GUI.Box(slot, GUIContent.none, _slot);
            if (e.Portrait)
            {
                GUI.DrawTexture(new Rect(slot.x + 4f, slot.y + 4f, slot.width - 8f, slot.height - 8f), e.Portrait, ScaleMode.ScaleToFit);
            }

            float sx = slot.xMax + 34f;
            GUI.Label(new Rect(sx, card.y + 8f, card.xMax - sx - 14f, 30f), e.Name, _name);
            Stats(new Rect(sx, card.y + 36f, card.xMax - sx - 14f, 92f), in e);
            y += rowH;
        }

        if (tempestH > 0f)
        {
            // o texto da tormenta vai inteiro em várias linhas
            GUI.Label(new Rect(r.x + 24f, y, width - 48f, 26f), Loc.T("TEMPEST", "TORMENTA"), _name);
            GUI.Label(new Rect(r.x + 24f, y + 26f, width - 48f, tempestH - 26f), _tempest, _small);
        }

        // Placed in the 40-unit margin that the height calculation reserves at the bottom of the
        // panel.
        GUI.Label(new Rect(r.x + 24f, r.yMax - 36f, width - 48f, 28f), _hint, _small);
        // Restoring the matrix keeps the scale from affecting any IMGUI drawn after this.
        GUI.matrix = old;
    }
}
