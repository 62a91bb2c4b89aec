/*
 * Builds a HUD strip of seven stat readouts and keeps it fitted to the skill bar. The constructor
 * creates a sliced panel under the skill icons' parent, with four columns, three dividers, and an
 * icon plus an auto-sized value text for each stat. Set first calls Place, which measures the
 * icons through Grow, scales the strip from the tallest active skill icon and redoes the column
 * layout only when the unscaled width changes. It then writes the values.
 */
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelriVo
{
    /// <summary>
    /// Stat strip above the skill icons: a dark panel with four columns
    /// separated by dividers, scaled and placed from the HUD's skill and
    /// equipment icons.
    /// </summary>
    internal sealed class StatsBar
    {
        /// <summary>
        /// Sizes are in unscaled panel units; Place multiplies them by the measured skill icon
        /// height over IconDesign, so an 87-unit icon gives a scale of 1.5.
        /// </summary>
        private const float H = 104f, MinW = 560f;
        private const float IconDesign = 58f;
        /// <summary>
        /// Gap is both the spacing above the icons and the height of every text row.
        /// </summary>
        private const float Gap = 34f;
        private const float ValueX = 36f;
        private readonly GameObject _root;
        private readonly RectTransform _rt;
        private readonly HUD _hud;

        /// <summary>Whether this bar still exists and was built for the
        /// given HUD.</summary>
        public bool IsFor(HUD hud) { return _root && _hud == hud; }
        private readonly RectTransform[] _cols = new RectTransform[4];
        private readonly RectTransform[] _dividers = new RectTransform[3];
        /// <summary>
        /// Stats go two per column in index order, so the last column holds only the attack value;
        /// even indices use the upper row (y 16), odd ones the lower row (y 54).
        /// </summary>
        private readonly TextMeshProUGUI[] _values = new TextMeshProUGUI[7];
        // HP, Speed, Damage, Regen, Armor, Lv, Attack — two per column.
        private readonly float[] _valueX = new float[7];
        /// <summary>
        /// Shared buffer for GetWorldCorners, so Grow allocates nothing per icon.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// -1 matches no real width, so the first Place always lays out the columns.
        /// </summary>
        private float _w = -1f;

        public StatsBar(HUD hud, Sprite panel, Texture[] icons, string levelLabel)
        {
            _hud = hud;
            _root = new GameObject("SelriVoStatsBar", typeof(RectTransform));
            _rt = (RectTransform)_root.transform;
            // Needs hud.skillIcons[0] to exist; sharing the icons' parent lets Place measure and
            // position everything in one space.
            _rt.SetParent(hud.skillIcons[0].transform.parent, false);
            _root.layer = _rt.parent.gameObject.layer;
            // Keeps any layout group on that parent from moving or resizing the strip, since Place
            // positions it by hand.
            _root.AddComponent<LayoutElement>().ignoreLayout = true;
            _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The bottom-centre pivot lets Place set the strip's base just above the icons.
            _rt.pivot = new Vector2(0.5f, 0f);
            Image img = _root.AddComponent<Image>();
            img.sprite = panel;
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            for (int i = 0; i < 4; i++)
            {
                _cols[i] = Rect(_rt, 0f, 0f, 0f, H);
            }
            for (int i = 0; i < 3; i++)
            {
                _dividers[i] = Rect(_rt, 0f, 10f, 1f, H - 20f);
                RawImage bar = _dividers[i].gameObject.AddComponent<RawImage>();
                bar.color = Divider;
                bar.raycastTarget = false;
            }
            for (int i = 0; i < 7; i++)
            {
                float iconY = i % 2 == 0 ? 16f : 54f;
                RectTransform c = _cols[i / 2];
                // The 26-unit icon sits 4 units into its 34-unit text row, which centres it
                // vertically on the value text.
                RawImage icon = Rect(c, 0f, iconY + 4f, 26f, 26f).gameObject.AddComponent<RawImage>();
                // icons must hold at least seven textures, indexed like _values.
                icon.texture = icons[i];
                icon.raycastTarget = false;
                float vx = ValueX;
                // The level stat gets a fixed 40-unit label, so its value starts at 76 instead of
                // 36; _valueX keeps that offset for the widths computed in Place.
                if (i == 5)
                {
                    Text(c, vx, iconY, 40f, levelLabel, false);
                    vx += 40f;
                }
                _valueX[i] = vx;
                _values[i] = Text(c, vx, iconY, 150f, "", true);
                _values[i].enableAutoSizing = true;
                _values[i].fontSizeMin = 14f;
                _values[i].fontSizeMax = 20f;
            }
        }

        private static RectTransform Rect(RectTransform parent, float x, float y, float w, float h)
        {
            GameObject g = new GameObject("e", typeof(RectTransform));
            RectTransform r = (RectTransform)g.transform;
            r.SetParent(parent, false);
            g.layer = parent.gameObject.layer;
            // A top-left pivot and anchor with y negated let callers give positions as offsets
            // down from the parent's top-left corner.
            r.pivot = new Vector2(0f, 1f);
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        private static TextMeshProUGUI Text(RectTransform parent, float x, float y, float w, string text, bool bold)
        {
            HGTextMeshProUGUI t = Rect(parent, x, y, w, Gap).gameObject.AddComponent<HGTextMeshProUGUI>();
            t.fontSize = 20f;
            t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            t.color = bold ? Color.white : new Color(0.85f, 0.88f, 0.92f);
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        public void SetActive(bool on)
        {
            if (_root && _root.activeSelf != on)
            {
                _root.SetActive(on);
            }
        }

        public void Destroy()
        {
            if (_root)
            {
                Object.Destroy(_root);
            }
        }

        public void Set(string health, string speed, string damage, string regen, string armor, string level, string attackSpeed)
        {
            Place();
            _values[0].text = health;
            _values[1].text = speed;
            _values[2].text = damage;
            _values[3].text = regen;
            _values[4].text = armor;
            _values[5].text = level;
            _values[6].text = attackSpeed;
        }

        /// <summary>
        /// Fits the bar to the active skill icons and the equipment icons:
        /// it spans their width, sits above the highest of them and is
        /// scaled from the tallest skill icon.
        /// </summary>
        private void Place()
        {
            RectTransform hudRoot = (RectTransform)_rt.parent;
            float xMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            float skill = 0f, equipment = 0f;
            foreach (SkillIcon si in _hud.skillIcons)
            {
                Grow(hudRoot, si, true, ref xMin, ref xMax, ref yMax, ref skill);
            }
            if (_hud.equipmentIcons != null)
            {
                foreach (EquipmentIcon eq in _hud.equipmentIcons)
                {
                    Grow(hudRoot, eq, false, ref xMin, ref xMax, ref yMax, ref equipment);
                }
            }
            // With no active skill icon the scale would be zero, so the strip keeps its last size
            // and position while Set still updates the text.
            if (skill <= 0f)
            {
                return;
            }
            // The scale follows the skill icons only.
            float scale = skill / IconDesign;
            // Example: icons spanning 900 units at scale 1.5 give w = max(560, 600) = 600.
            float w = Mathf.Max(MinW, (xMax - xMin) / scale);
            _rt.localScale = new Vector3(scale, scale, 1f);
            // This aligns the strip's right edge with the icons' right edge, so any extra width
            // from MinW extends to the left.
            _rt.localPosition = new Vector3(xMax - w * scale / 2f, yMax + Gap * scale, 0f);
            // Scale and position are refreshed on every call, but the columns are rebuilt only
            // when the width changes.
            if (Mathf.Approximately(w, _w))
            {
                return;
            }
            _w = w;
            _rt.sizeDelta = new Vector2(w, H);
            // Columns start 30 units in and split w − 40 by ColShare, which sums to 1, so the last
            // column ends 10 units from the right edge. For w = 600 they start at 30, 220.4, 343.6
            // and 466.8.
            float x = 30f;
            for (int c = 0; c < 4; c++)
            {
                float share = (w - 40f) * ColShare[c];
                _cols[c].anchoredPosition = new Vector2(x, 0f);
                x += share;
                if (c < 3)
                {
                    // Each divider sits 14 units left of the next column's start, at 206.4 for w =
                    // 600.
                    _dividers[c].anchoredPosition = new Vector2(x - 14f, -10f);
                }
            }
            for (int i = 0; i < 7; i++)
            {
                // The width is the column share minus the value's start and a 22-unit margin. At w
                // = 600 that gives 132.4 for HP but only 25.2 for the level value, which
                // auto-sizing down to 14 must fit.
                _values[i].rectTransform.sizeDelta = new Vector2(
                    (w - 40f) * ColShare[i / 2] - _valueX[i] - 22f, Gap);
            }
        }

        private void Grow(RectTransform parent, Component icon, bool activeOnly,
            ref float xMin, ref float xMax, ref float yMax, ref float h)
        {
            // Null or destroyed icons are always skipped, but inactive ones only when activeOnly
            // is set, so equipment icons count even when hidden.
            if (!icon || (activeOnly && !icon.gameObject.activeInHierarchy))
            {
                return;
            }
            ((RectTransform)icon.transform).GetWorldCorners(_corners);
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                // Corners pass from world space into the parent's local space, the same space
                // _rt.localPosition uses.
                Vector3 p = parent.InverseTransformPoint(_corners[i]);
                xMin = Mathf.Min(xMin, p.x);
                xMax = Mathf.Max(xMax, p.x);
                lo = Mathf.Min(lo, p.y);
                hi = Mathf.Max(hi, p.y);
            }
            yMax = Mathf.Max(yMax, hi);
            // h ends as the tallest single icon's height, not a sum.
            h = Mathf.Max(h, hi - lo);
        }

        private static readonly float[] ColShare = { .34f, .22f, .22f, .22f };
        private static readonly Color Divider = new Color(1f, 1f, 1f, .12f);
    }
}
