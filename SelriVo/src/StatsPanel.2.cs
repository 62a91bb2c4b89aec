/*
 * Draws an on-screen status panel that a configurable key opens and closes during a run. The panel
 * shows the local player's live stats and per-player run totals. PollKey runs on
 * RoR2Application.onUpdate and toggles the panel. While it is open, Update rebuilds cached text
 * four times a second and OnGUI only draws that text. Run totals come from StatSheets where they
 * exist. Otherwise they come from StatsSyncMessage.Remote, which the host fills on each client by
 * broadcasting every player's totals every two seconds. Install has to run once to create the
 * component, parse the key and register the network message.
 */
using System.Text;
using BepInEx.Configuration;
using R2API.Networking;
using R2API.Networking.Interfaces;
using SelriVo.Core.Stats;
using RoR2;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    // Painel de status (tecla configurável, de propósito fora do Tilde/RiskOfOptions).
    // No host os totais vêm da StatSheet. Nos CLIENTES as StatSheets não existem (RoR2.Stats.PlayerStatsServer.Init
    // retorna cedo fora do servidor), então o host reúne os totais de todos e os envia a cada poucos segundos por um
    // NetMessage.
    internal sealed class StatsPanel : MonoBehaviour
    {
        /// <summary>
        /// Four text rebuilds per second, measured in unscaled time so pausing does not stop them.
        /// </summary>
        private const float RefreshSeconds = 0.25f;
        /// <summary>
        /// Static so that the static PollKey and IsOpen can reach the single panel. There is one
        /// panel per process.
        /// </summary>
        private static ConfigEntry<string> _key;
        private static StatsPanel _instance;

        /// <summary>
        /// F8 is both the starting value and the fallback for an unparsable key.
        /// </summary>
        private KeyCode _keyCode = KeyCode.F8;
        private bool _open;
        /// <summary>
        /// Setting this to 0 makes the next Update refresh at once.
        /// </summary>
        private float _refreshAt;
        /// <summary>
        /// Text built by Refresh and only read by OnGUI, so OnGUI, which can run several times a
        /// frame, never rebuilds it.
        /// </summary>
        private string _now = "";
        private string _run = "";
        private string _title = "";
        /// <summary>
        /// One builder reused for both texts to avoid allocating a new one each refresh.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(512);
        /// <summary>
        /// The styles are created lazily inside OnGUI because GUI.skin can only be used during an
        /// OnGUI call.
        /// </summary>
        private GUIStyle _label;
        private GUIStyle _big;
        private GUIStyle _head;

        public static void Install(GameObject host, ConfigEntry<string> key)
        {
            // A second Install call is ignored entirely, including its key entry.
            if (_instance) return;
            _key = key;
            _instance = host.AddComponent<StatsPanel>();
            _instance.enabled = false; // OnGUI só roda com o painel aberto
            _instance.ParseKey();
            // Changing the key in the config takes effect immediately, without a restart.
            key.SettingChanged += (_, __) => _instance.ParseKey();
            // Um RoR2Application.onUpdate em vez de um Update na instância: a tecla é lida mesmo com o
            // componente desligado.
            global::RoR2.RoR2Application.onUpdate += PollKey;
            // Message registration and the host broadcast are set up here, once, along with the
            // panel.
            StatsSyncMessage.Install();
        }

        private void ParseKey()
        {
            // Case-insensitive, so "f9" and "F9" both give KeyCode.F9. Any text that does not
            // parse falls back to F8.
            if (!System.Enum.TryParse(_key.Value, true, out _keyCode)) _keyCode = KeyCode.F8;
        }

        // A tecla abre e fecha o painel; com a tela de itens aberta ela não o abre.
        private static void PollKey()
        {
            try
            {
                // Nothing happens before Install or on frames where the key was not just pressed.
                if (!_instance || !Input.GetKeyDown(_instance._keyCode)) return;
                if (!_instance._open && DropMenu.IsOpen) return; // input reservado à tela de itens
                // Closing always works. Opening needs an active run, so a press outside a run
                // leaves the panel closed.
                _instance.SetOpen(!_instance._open && Run.instance);
            }
            catch (System.Exception ex)
            {
                // Exceptions are caught so a failing poll cannot throw out of onUpdate every
                // frame. Diag.Log may be null, and then the warning is skipped.
                Diag.Log?.LogWarning("[Stats] falha na tecla: " + ex.Message);
            }
        }

        /// <summary>
        /// False before Install, because _instance is still null then.
        /// </summary>
        public static bool IsOpen => _instance && _instance._open;

        private void SetOpen(bool open)
        {
            _open = open;
            // The component's enabled flag gates both Update and OnGUI, so neither runs while the
            // panel is closed.
            enabled = open;
            // Forces an immediate refresh so an opened panel never shows stale text.
            _refreshAt = 0f;
        }

        private void Update()
        {
            if (!_open) return;
            // Closes the panel on its own when the run ends.
            if (!Run.instance)
            {
                SetOpen(false);
                return;
            }

            if (Time.unscaledTime < _refreshAt) return;
            // The deadline is set before Refresh runs, so a refresh that throws is still
            // throttled.
            _refreshAt = Time.unscaledTime + RefreshSeconds;
            try
            {
                Refresh();
            }
            catch (System.Exception ex)
            {
                // Sem isto a falha repetia todo frame enquanto o painel ficava aberto, sem nenhum aviso.
                SetOpen(false);
                Diag.Log?.LogWarning("[Stats] falha: " + ex.Message);
            }
        }

        /// <summary>
        /// Short alias that keeps the long append chains readable.
        /// </summary>
        private static string N(double v) => ShortNumber.Format(v);

        // Totais de um master: no host é a StatSheet de fato; nos clientes, o que chegou pela rede.
        private static bool TryTotals(CharacterMaster master, bool own, out RunTotals totals)
        {
            // Example: on the host every master reads its StatSheet. On a client, other players
            // come only from Remote, while the local player tries a sheet first and then falls
            // back to Remote.
            totals = default;
            if (!master) return false;
            // The local player's own master also tries its local StatSheet first; on a client
            // without one it falls back to what the host sent.
            if (NetworkServer.active || own)
            {
                StatSheet sheet = PlayerStatsComponent.FindMasterStatSheet(master);
                // No sheet on the host means false. No sheet on a client means the host's copy is
                // used when present.
                if (sheet == null) return !NetworkServer.active && StatsSyncMessage.Remote.TryGetValue(master.netId.Value, out totals);
                totals = RunTotals.From(sheet);
                return true;
            }

            // Remote is keyed by the master's network id, the same key HostTick sends.
            return StatsSyncMessage.Remote.TryGetValue(master.netId.Value, out totals);
        }

        private void Refresh()
        {
            // Only the first local user counts as "you". Any other split-screen user shows up only
            // in the player list.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            CharacterMaster own = user?.cachedMaster;
            CharacterBody ownBody = user?.cachedBody;
            _title = own ? "STATUS — " + Util.GetBestMasterName(own) : "STATUS";

            _sb.Clear();
            if (ownBody)
            {
                HealthComponent health = ownBody.healthComponent;
                // A missing HealthComponent shows as 0 current health instead of failing.
                _sb.Append("Vida ").Append(N(health ? health.health : 0f)).Append('/').Append(N(ownBody.maxHealth));
                // The shield and barrier parts appear only when they are above zero, which keeps
                // the line short.
                if (ownBody.maxShield > 0f)
                    _sb.Append("   Escudo ").Append(N(health ? health.shield : 0f)).Append('/').Append(N(ownBody.maxShield));
                if (health && health.barrier > 0f) _sb.Append("   Barreira ").Append(N(health.barrier));
                _sb.Append("   Regeneração ").Append(N(ownBody.regen)).Append("/s\n");
                _sb.Append("Dano ").Append(N(ownBody.damage))
                    .Append("   Vel. de ataque ").Append(ownBody.attackSpeed.ToString("0.##")).Append('x')
                    .Append("   Crítico ").Append(ownBody.crit.ToString("0.#")).Append('%')
                    .Append("   Armadura ").Append(ownBody.armor.ToString("0"))
                    .Append("   Velocidade ").Append(ownBody.moveSpeed.ToString("0.#"))
                    .Append("   Nível ").Append(ownBody.level.ToString("0"));
            }
            else
            {
                // Without a body no live stats exist, so a placeholder replaces both lines.
                _sb.Append("(sem personagem: morto ou espectando)");
            }

            _now = _sb.ToString();

            _sb.Clear();
            // Every player master in the run is listed, with destroyed controllers and missing
            // masters skipped.
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster m = pc ? pc.master : null;
                if (!m) continue;
                CharacterBody body = m.GetBody();
                HealthComponent h = body ? body.healthComponent : null;
                // A "> " prefix marks the local player's row.
                _sb.Append(m == own ? "> " : "  ").Append(Util.GetBestMasterName(m)).Append('\n');
                // A master without a body shows "morto" for health and a dash for damage.
                _sb.Append("    vida ").Append(body ? N(h ? h.health : 0f) + "/" + N(body.maxHealth) : "morto")
                    .Append("   dano ").Append(body ? N(body.damage) : "—").Append('\n');
                if (TryTotals(m, m == own, out RunTotals t))
                {
                    _sb.Append("    causado ").Append(N(t.Dealt)).Append(" (ajudantes ").Append(N(t.Minion)).Append(")")
                        .Append("   maior golpe ").Append(N(t.Highest)).Append('\n')
                        .Append("    cura ").Append(N(t.Healed)).Append("   recebido ").Append(N(t.Taken))
                        .Append("   abates ").Append(N(t.Kills)).Append("   mortes ").Append(N(t.Deaths))
                        .Append("   itens ").Append(N(t.Items)).Append('\n');
                }
                else
                {
                    // Shown on clients until the first broadcast for this master arrives, and on
                    // the host when a master has no sheet.
                    _sb.Append("    totais da run: aguardando o host\n");
                }
            }

            _run = _sb.ToString();
        }

        private void OnGUI()
        {
            if (!_open) return;
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label) { fontSize = 19, wordWrap = true, richText = false };
                _head = new GUIStyle(GUI.skin.label) { fontSize = 21, fontStyle = FontStyle.Bold };
                _big = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold };
            }

            // Scales the panel to the screen height using 1080 as reference, with a floor of 0.8.
            // Example: a 1440-pixel-tall screen gives 1.33, and 720 gives 0.8, not 0.67.
            float scale = Mathf.Max(0.8f, Screen.height / 1080f);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            const float W = 900f;
            // At least one player row is reserved. Example: 4 players give 200 + 4 × 105 = 620
            // units.
            int players = Mathf.Max(1, PlayerCharacterMasterController.instances.Count);
            float height = 200f + players * 105f;
            // Screen width is divided by scale because the GUI matrix multiplies every coordinate.
            // Example: 1920×1080 gives scale 1 and left = 1920 − 900 − 30 = 990, placing the panel
            // at the right edge.
            float left = Screen.width / scale - W - 30f;
            const float top = 100f;

            Color oldColor = GUI.color;
            // A dark, mostly opaque background drawn by tinting the white texture. The previous
            // color is restored right after so the labels are not tinted.
            GUI.color = new Color(0f, 0f, 0f, 0.82f);
            GUI.DrawTexture(new Rect(left, top, W, height), Texture2D.whiteTexture);
            GUI.color = oldColor;

            GUI.Label(new Rect(left + 20f, top + 10f, W - 40f, 36f), _title, _big);
            GUI.Label(new Rect(left + 20f, top + 50f, W - 40f, 26f), "VOCÊ AGORA", _head);
            GUI.Label(new Rect(left + 20f, top + 76f, W - 40f, 56f), _now, _label);
            GUI.Label(new Rect(left + 20f, top + 136f, W - 40f, 26f), "JOGADORES NA RUN", _head);
            // The player list takes whatever height is left between the header block and the
            // footer.
            GUI.Label(new Rect(left + 20f, top + 162f, W - 40f, height - 196f), _run, _label);
            // The footer shows the raw config text for the key, not the parsed KeyCode.
            GUI.Label(new Rect(left + 20f, top + height - 30f, W - 40f, 26f), _key.Value + " fecha", _label);

            // The matrix is restored so other OnGUI code is not drawn scaled.
            GUI.matrix = old;
        }
    }

    // Totais por jogador que o painel mostra (e o que trafega na rede).
    internal struct RunTotals
    {
        /// <summary>
        /// Every total is a double so one type covers both the sheet values and the network format.
        /// </summary>
        public double Dealt, Minion, Highest, Healed, Taken, Kills, Deaths, Items;

        /// <summary>
        /// Reads all eight totals from the sheet with GetStatValueAsDouble.
        /// </summary>
        public static RunTotals From(StatSheet s) => new RunTotals
        {
            Dealt = s.GetStatValueAsDouble(StatDef.totalDamageDealt),
            Minion = s.GetStatValueAsDouble(StatDef.totalMinionDamageDealt),
            Highest = s.GetStatValueAsDouble(StatDef.highestDamageDealt),
            Healed = s.GetStatValueAsDouble(StatDef.totalHealthHealed),
            Taken = s.GetStatValueAsDouble(StatDef.totalDamageTaken),
            Kills = s.GetStatValueAsDouble(StatDef.totalKills),
            Deaths = s.GetStatValueAsDouble(StatDef.totalDeaths),
            Items = s.GetStatValueAsDouble(StatDef.totalItemsCollected)
        };
    }

    /// <summary>
    /// The same type is used to send and to receive. HostTick fills _entries before sending, and
    /// Deserialize fills them on arrival.
    /// </summary>
    internal sealed class StatsSyncMessage : INetMessage
    {
        private const float IntervalSeconds = 2f;
        /// <summary>
        /// Static deadline shared by all host ticks, based on unscaled time.
        /// </summary>
        private static float _nextSend;

        /// <summary>
        /// Last totals received on a client, keyed by the master's network id. Cleared at each run
        /// start.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<uint, RunTotals> Remote =
            new System.Collections.Generic.Dictionary<uint, RunTotals>();

        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, RunTotals>> _entries
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, RunTotals>>();

        public static void Install()
        {
            NetworkingAPI.RegisterMessageType<StatsSyncMessage>();
            RoR2Application.onUpdate += HostTick;
            // Clearing at run start keeps ids from an earlier run from showing up in a new one.
            Run.onRunStartGlobal += _ => Remote.Clear();
        }

        private static void HostTick()
        {
            // Only a server in an active run broadcasts.
            if (!NetworkServer.active || !Run.instance) return;
            if (Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + IntervalSeconds;
            // The deadline was already advanced, so a host with no remote clients checks again
            // every two seconds.
            if (NetworkServer.connections.Count <= 1) return; // host sem clientes remotos
            try
            {
                var msg = new StatsSyncMessage();
                foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
                {
                    CharacterMaster m = pc ? pc.master : null;
                    StatSheet s = m ? PlayerStatsComponent.FindMasterStatSheet(m) : null;
                    // Masters without a StatSheet are left out of the message.
                    if (s != null) msg._entries.Add(new System.Collections.Generic.KeyValuePair<uint, RunTotals>(m.netId.Value, RunTotals.From(s)));
                }

                // Nothing is sent when no entries were collected.
                if (msg._entries.Count > 0) msg.Send(NetworkDestination.Clients);
            }
            catch (System.Exception ex)
            {
                Diag.Log?.LogWarning("[Stats] falha ao enviar os totais: " + ex.Message);
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            // Wire format: the entry count as one byte, then for each entry a uint id followed by
            // eight doubles in a fixed order. Deserialize must read them in exactly this order.
            writer.Write((byte)_entries.Count);
            foreach (System.Collections.Generic.KeyValuePair<uint, RunTotals> e in _entries)
            {
                RunTotals t = e.Value;
                writer.Write(e.Key);
                writer.Write(t.Dealt);
                writer.Write(t.Minion);
                writer.Write(t.Highest);
                writer.Write(t.Healed);
                writer.Write(t.Taken);
                writer.Write(t.Kills);
                writer.Write(t.Deaths);
                writer.Write(t.Items);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            // Cleared first so the entry list holds only what this message carried.
            _entries.Clear();
            byte n = reader.ReadByte();
            for (int i = 0; i < n; i++)
            {
                uint id = reader.ReadUInt32();
                var t = new RunTotals
                {
                    Dealt = reader.ReadDouble(),
                    Minion = reader.ReadDouble(),
                    Highest = reader.ReadDouble(),
                    Healed = reader.ReadDouble(),
                    Taken = reader.ReadDouble(),
                    Kills = reader.ReadDouble(),
                    Deaths = reader.ReadDouble(),
                    Items = reader.ReadDouble()
                };
                _entries.Add(new System.Collections.Generic.KeyValuePair<uint, RunTotals>(id, t));
            }
        }

        public void OnReceived()
        {
            // Where NetworkServer is active the entries are dropped, because the host reads
            // StatSheets directly.
            if (NetworkServer.active) return;
            // Each received id overwrites its stored totals. Ids missing from this message keep
            // their previous values.
            foreach (System.Collections.Generic.KeyValuePair<uint, RunTotals> e in _entries) Remote[e.Key] = e.Value;
        }
    }
}
