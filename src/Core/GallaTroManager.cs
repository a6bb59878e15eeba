/*
 * Runs one persistent, host-driven drop system for the arena: game-mode hooks turn a drop timer on
 * and off per point, and Update on the host counts down and picks a crate, golden vault or shrine
 * to spawn. Each spawn goes out as an RPC that makes every client build a beacon, which later
 * becomes a crate or shrine under the same drop id. Crate hits, shatters, relic claims and shrine
 * activations are settled on the host and replayed on every client through further RPCs, so all
 * four id-keyed dictionaries stay in step across players. Greed-shrine rewards are queued per
 * player and run as extra card picks when the pick phase ends.
 */
using System.Collections;
using System.Collections.Generic;
using GallaTro.Assets;
using GallaTro.Compat;
using GallaTro.Config;
using GallaTro.Relics;
using GallaTro.UI;
using GallaTro.World;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace GallaTro.Core
{
    /// <summary>Server-authoritative drop scheduler + world bookkeeping.</summary>
    internal class GallaTroManager : MonoBehaviour
    {
        /// <summary>
        /// Set only by EnsureCreated; the static RPC handlers reach instance state through it and
        /// do nothing while it is null.
        /// </summary>
        public static GallaTroManager Instance { get; private set; }

        /// <summary>
        /// Drop ids start at 1 and only advance on the host, so every client keys beacons, crates
        /// and shrines by the id the host chose.
        /// </summary>
        private int _nextDropId = 1;
        /// <summary>
        /// Each drop lives in one stage dictionary at a time: it starts in _beacons, then
        /// MaterializeDrop moves it into _crates or _shrines under the same key.
        /// </summary>
        private readonly Dictionary<int, DropBeaconBehaviour> _beacons = new Dictionary<int, DropBeaconBehaviour>();
        private readonly Dictionary<int, SupplyCrateBehaviour> _crates = new Dictionary<int, SupplyCrateBehaviour>();
        /// <summary>
        /// Orbs are keyed by an id their caller supplies, and they are not counted toward
        /// MaxActiveDrops.
        /// </summary>
        private readonly Dictionary<int, RelicOrbBehaviour> _orbs = new Dictionary<int, RelicOrbBehaviour>();
        private readonly Dictionary<int, AncientShrineBehaviour> _shrines = new Dictionary<int, AncientShrineBehaviour>();

        /// <summary>
        /// True from point start (or battle start) until point, round or game end; IsLiveBattle
        /// requires it before the drop timer runs.
        /// </summary>
        private bool _battleActive;
        private float _dropTimer;
        /// <summary>
        /// Counts rounds since game start and feeds the crate HP scaling in
        /// HostTriggerSpecificDrop.
        /// </summary>
        private int _roundNumber;
        /// <summary>
        /// Maps player id to queued Greed bonus picks, capped at 3 by RecordBonusCardPick and
        /// drained by OnPickEnd.
        /// </summary>
        private readonly Dictionary<int, int> _pendingBonusPicks = new Dictionary<int, int>();

        // Sandbox auto drops
        private float _sandboxAutoTimer;
        /// <summary>
        /// Remembers last frame's sandbox state so leaving the sandbox triggers one full cleanup.
        /// </summary>
        private bool _wasInSandbox;

        /// <summary>
        /// Creates the single manager on demand; later calls return early, so hooks are registered
        /// only once. DontDestroyOnLoad keeps it alive across scene loads.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null) return;
            var go = new GameObject("GallaTro_Manager");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<GallaTroManager>();
        }

        /// <summary>
        /// Builds the shared procedural sprites and audio before any hook can fire and spawn
        /// visuals that use them.
        /// </summary>
        private void Awake()
        {
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();
            RegisterHooks();
        }

        private void RegisterHooks()
        {
            GameModeManager.AddHook(GameModeHooks.HookGameStart, OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, OnBattleStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, OnRoundEnd);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, OnGameEnd);
        }

        /// <summary>
        /// A new game resets the round counter and drops any queued bonus picks from a previous
        /// game; only the host (or offline play) pushes its settings to everyone.
        /// </summary>
        private IEnumerator OnGameStart(IGameModeHandler gm)
        {
            _roundNumber = 0;
            _pendingBonusPicks.Clear();
            CleanupArena(clearHud: true);
            if (RoundsCompat.IsHostOrOffline()) GallaTroConfig.BroadcastHostSettings();
            yield break;
        }

        private IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            _roundNumber++;
            yield break;
        }

        /// <summary>
        /// Each point starts with an empty arena and the timer at FirstDropDelay, so the first drop
        /// waits for that delay and not for DropInterval.
        /// </summary>
        private IEnumerator OnPointStart(IGameModeHandler gm)
        {
            CleanupArena(clearHud: false);
            _battleActive = true;
            _dropTimer = GallaTroConfig.FirstDropDelay;
            yield break;
        }

        /// <summary>
        /// Arms the timer only if point start has not already done so, which keeps a battle start
        /// right after point start from resetting the countdown.
        /// </summary>
        private IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            if (!_battleActive)
            {
                _battleActive = true;
                _dropTimer = GallaTroConfig.FirstDropDelay;
            }
            yield break;
        }

        /// <summary>
        /// Point and round ends stop drops and clear world objects but keep the HUD, so toasts
        /// already showing can finish.
        /// </summary>
        private IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            _battleActive = false;
            CleanupArena(clearHud: false);
            yield break;
        }

        private IEnumerator OnRoundEnd(IGameModeHandler gm)
        {
            _battleActive = false;
            CleanupArena(clearHud: false);
            yield break;
        }

        private IEnumerator OnGameEnd(IGameModeHandler gm)
        {
            _battleActive = false;
            _pendingBonusPicks.Clear();
            CleanupArena(clearHud: true);
            yield break;
        }

        /// <summary>Delayed bonus picks, run at pick end.</summary>
        private IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            // With the feature or the Greed shrine switched off, queued picks are thrown away and
            // never carried into a later pick phase.
            if (!GallaTroConfig.Enabled || !GallaTroConfig.EnableBonusPickShrine || _pendingBonusPicks.Count == 0)
            {
                _pendingBonusPicks.Clear();
                yield break;
            }

            // Takes a snapshot and empties the queue before yielding, so picks recorded while
            // these coroutines run go into the next pick phase and don't change this loop.
            var queue = new List<KeyValuePair<int, int>>(_pendingBonusPicks);
            _pendingBonusPicks.Clear();

            for (int qi = 0; qi < queue.Count; qi++)
            {
                int playerId = queue[qi].Key;
                // Clamps the queued count into 1..3; RecordBonusCardPick never stores more than 3,
                // so the clamp only guards the range.
                int bonusCount = Mathf.Clamp(queue[qi].Value, 1, 3);
                var player = RoundsCompat.FindPlayerById(playerId);
                if (player == null) continue;

                for (int i = 0; i < bonusCount; i++)
                {
                    // If the card-choice screen is gone, the remaining bonus picks in this
                    // snapshot are dropped, because the queue was already cleared.
                    if (CardChoice.instance == null) yield break;
                    GallaTroHud.Instance?.ShowToast("SHRINE OF GREED — BONUS PICK!",
                        $"{RoundsCompat.GetPlayerLabel(player)} drafts an extra card!",
                        GallaTroCatalog.GetShrine(ShrineType.Greed).Color, 2.4f);

                    if (CardChoiceVisuals.instance != null) CardChoiceVisuals.instance.Show(playerId, true);
                    // Waits for each single-card pick to finish and hides the overlay before the
                    // next, with a short real-time pause between them so consecutive picks don't
                    // run into each other.
                    yield return CardChoice.instance.DoPick(1, playerId, PickerType.Player);
                    if (CardChoiceVisuals.instance != null) CardChoiceVisuals.instance.Hide();
                    yield return new WaitForSecondsRealtime(0.18f);
                }
            }
        }

        /// <summary>
        /// Leaving a room clears all drops, queued picks and the HUD, then makes the local
        /// configuration active again with LoadLocalIntoActive.
        /// </summary>
        public void OnLeftRoomReset()
        {
            _battleActive = false;
            _pendingBonusPicks.Clear();
            CleanupArena(clearHud: true);
            GallaTroConfig.LoadLocalIntoActive();
        }

        #region Sandbox

        /// <summary>
        /// Sandbox mode means a GM_Test instance exists and its object is active in the hierarchy.
        /// </summary>
        private bool IsInSandbox()
        {
            return GM_Test.instance != null && GM_Test.instance.gameObject.activeInHierarchy;
        }

        private void Update()
        {
            if (!GallaTroConfig.Enabled) return;

            bool sandbox = IsInSandbox();
            // Runs on every client, so leaving the sandbox removes leftover drops and HUD even on
            // non-host players.
            if (_wasInSandbox && !sandbox) CleanupArena(clearHud: true);
            _wasInSandbox = sandbox;

            // Debug hotkeys act only on the host or offline; the else-if chain spawns at most one
            // drop per frame: F7 crate, F8 vault, F9 shrine.
            if (GallaTroConfig.EnableSandboxHotkeys && RoundsCompat.IsHostOrOffline())
            {
                if (sandbox || IsLiveBattle())
                {
                    if (sandbox || (GameManager.instance != null && GameManager.instance.battleOngoing))
                    {
                        if (RoundsCompat.IsKeyDown(KeyCode.F7)) { HostTriggerSpecificDrop(DropKind.TacticalCrate); }
                        else if (RoundsCompat.IsKeyDown(KeyCode.F8)) { HostTriggerSpecificDrop(DropKind.GoldenVault); }
                        else if (RoundsCompat.IsKeyDown(KeyCode.F9)) { HostTriggerSpecificDrop(DropKind.AncientShrine); }
                    }
                }
            }

            // Everything below is automatic scheduling, which only the host does; clients only
            // receive spawn RPCs.
            if (!RoundsCompat.IsHostOrOffline()) return;

            if (sandbox)
            {
                _sandboxAutoTimer -= Time.deltaTime;
                if (_sandboxAutoTimer <= 0f)
                {
                    // In the sandbox, automatic drops come no faster than every 6 seconds, even if
                    // DropInterval is set lower.
                    _sandboxAutoTimer = Mathf.Max(6f, GallaTroConfig.DropInterval);
                    if (GetActiveDropCount() < GallaTroConfig.MaxActiveDrops) HostTriggerRandomDrop();
                }
                return;
            }

            if (!IsLiveBattle()) return;

            _dropTimer -= Time.deltaTime;
            if (_dropTimer <= 0f)
            {
                // The timer resets whether or not a drop spawns, so a drop blocked by
                // MaxActiveDrops is not retried until the next full interval.
                _dropTimer = GallaTroConfig.DropInterval;
                if (GetActiveDropCount() < GallaTroConfig.MaxActiveDrops) HostTriggerRandomDrop();
            }
        }

        #endregion

        #region Drop counting / spawn

        /// <summary>
        /// Drops tick only while this manager has a point armed, the game reports an ongoing battle
        /// and no card pick is on screen.
        /// </summary>
        private bool IsLiveBattle()
        {
            if (!_battleActive) return false;
            if (GameManager.instance == null) return false;
            if (!GameManager.instance.battleOngoing) return false;
            if (CardChoice.instance != null && CardChoice.instance.IsPicking) return false;
            return true;
        }

        /// <summary>
        /// Counts beacons, crates and shrines after pruning destroyed ones; loose relic orbs don't
        /// use up a slot.
        /// </summary>
        private int GetActiveDropCount()
        {
            PruneDeadReferences();
            return _beacons.Count + _crates.Count + _shrines.Count;
        }

        private void PruneDeadReferences()
        {
            PruneDict(_beacons);
            PruneDict(_crates);
            PruneDict(_orbs);
            PruneDict(_shrines);
        }

        /// <summary>
        /// Relies on Unity's overloaded null check, which reports destroyed objects as null; keys
        /// are gathered first because removing entries during foreach would throw.
        /// </summary>
        private static void PruneDict<T>(Dictionary<int, T> dict) where T : UnityEngine.Object
        {
            List<int> dead = null;
            foreach (var kv in dict)
            {
                if (kv.Value == null)
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(kv.Key);
                }
            }
            if (dead != null) for (int i = 0; i < dead.Count; i++) dict.Remove(dead[i]);
        }

        /// <summary>
        /// Gives the drop locator the positions of every pending, standing or shrine drop; orbs are
        /// left out.
        /// </summary>
        private List<Vector2> CollectActiveDropPositions()
        {
            PruneDeadReferences();
            var result = new List<Vector2>();
            foreach (var kv in _beacons) if (kv.Value != null) result.Add(kv.Value.transform.position);
            foreach (var kv in _crates) if (kv.Value != null) result.Add(kv.Value.transform.position);
            foreach (var kv in _shrines) if (kv.Value != null) result.Add(kv.Value.transform.position);
            return result;
        }

        /// <summary>Host: pick kind + target + random floor ground and broadcast spawn.</summary>
        private void HostTriggerRandomDrop()
        {
            // Stops when nothing of any kind is enabled, so the branches below always find at
            // least one kind to use.
            bool anyShrine = HasAnyEnabledShrine();
            bool anyCommon = HasAnyEnabledRelic(legendary: false);
            bool anyLegendary = HasAnyEnabledRelic(legendary: true);
            if (!anyShrine && !anyCommon && !anyLegendary) return;

            DropKind kind;
            float roll = Random.Range(0f, 100f);
            // A shrine is chosen when the first 0–100 roll is under ShrineChance, or whenever
            // shrines are the only enabled kind. Example: ShrineChance 20, roll 35 with relics
            // enabled gives no shrine, and the second roll decides between vault and crate.
            if (anyShrine && (roll < GallaTroConfig.ShrineChance || (!anyCommon && !anyLegendary)))
            {
                kind = DropKind.AncientShrine;
            }
            else
            {
                float roll2 = Random.Range(0f, 100f);
                // A golden vault is chosen when the second roll is under GoldenVaultChance, or
                // always when no common relic is enabled; with no legendary enabled it is always a
                // tactical crate.
                if (anyLegendary && (roll2 < GallaTroConfig.GoldenVaultChance || !anyCommon))
                    kind = DropKind.GoldenVault;
                else
                    kind = DropKind.TacticalCrate;
            }

            HostTriggerSpecificDrop(kind);
        }

        /// <summary>Host: spawn a specific drop type by the rules (F7/F8/F9 / auto).</summary>
        public void HostTriggerSpecificDrop(DropKind kind)
        {
            // Guards public use from the hotkeys: only the host or offline play may create drops.
            if (!RoundsCompat.IsHostOrOffline()) return;

            // The subtype goes over the wire as an int: a ShrineType for shrines, otherwise a
            // RelicType of the matching tier.
            int subType;
            if (kind == DropKind.AncientShrine)
                subType = (int)PickRandomEnabledShrine();
            else if (kind == DropKind.GoldenVault)
                subType = (int)PickRandomEnabledRelic(legendary: true);
            else
                subType = (int)PickRandomEnabledRelic(legendary: false);

            // If the locator finds no spot, nothing spawns and no drop id is used up, because the
            // id is taken only after this check.
            if (!ArenaDropLocator.TryFindDropPosition(CollectActiveDropPositions(), kind == DropKind.AncientShrine,
                out var pos, out var skyTopY)) return;

            int dropId = _nextDropId++;

            // HP grows 8% per round up to round 12. Example: round 5 gives 1 + 5 × 0.08 = 1.4, and
            // a golden vault multiplies that by 1.85, for BaseCrateHp × 2.59; from round 12 on the
            // factor stays at 1.96.
            float roundScale = 1f + Mathf.Min(_roundNumber, 12) * 0.08f;
            float hp = GallaTroConfig.BaseCrateHp * roundScale * (kind == DropKind.GoldenVault ? 1.85f : 1f);

            NetworkingManager.RPC(typeof(GallaTroManager), nameof(RPC_SpawnDrop),
                dropId, (int)kind, subType, pos.x, pos.y, skyTopY, hp);
        }

        /// <summary>
        /// Runs on every client; each builds its own beacon from the host's numbers and registers
        /// it under the host's drop id.
        /// </summary>
        [UnboundRPC]
        private static void RPC_SpawnDrop(int dropId, int kindInt, int subType, float x, float y, float skyTopY, float hp)
        {
            // A client with the feature disabled locally ignores the spawn, so later RPCs for this
            // id find nothing on it and return quietly.
            if (Instance == null || !GallaTroConfig.Enabled) return;
            var kind = (DropKind)kindInt;
            var go = new GameObject("SV_DropBeacon_" + dropId);
            var beacon = go.AddComponent<DropBeaconBehaviour>();
            beacon.Init(dropId, kind, subType, new Vector2(x, y), skyTopY, hp);
            Instance._beacons[dropId] = beacon;

            if (kind == DropKind.GoldenVault)
            {
                GallaTroHud.Instance?.ShowToast("GOLDEN VAULT INBOUND!", "Crack it open for a Legendary Relic!",
                    new Color(1f, 0.84f, 0.2f), 2.3f);
            }
            else if (kind == DropKind.AncientShrine)
            {
                var meta = GallaTroCatalog.GetShrine((ShrineType)subType);
                GallaTroHud.Instance?.ShowToast(meta.Name.ToUpperInvariant() + " MANIFESTING",
                    "Hold the ring to claim: " + meta.Description, meta.Color, 2.5f);
            }
            else
            {
                GallaTroHud.Instance?.ShowToast("SUPPLY CRATE INBOUND", "Shoot or Block-Slam to crack open a Relic!",
                    new Color(0.28f, 0.88f, 1f), 2f);
            }
        }

        /// <summary>Local: materialize crate/shrine from beacon.</summary>
        public void MaterializeDrop(int dropId, DropKind kind, int subType, Vector2 pos, float hp)
        {
            _beacons.Remove(dropId);

            if (kind == DropKind.AncientShrine)
            {
                var go = new GameObject("SV_Shrine_" + dropId);
                var sh = go.AddComponent<AncientShrineBehaviour>();
                sh.Init(dropId, (ShrineType)subType, pos);
                _shrines[dropId] = sh;
            }
            else
            {
                bool golden = kind == DropKind.GoldenVault;
                var go = new GameObject("SV_Crate_" + dropId);
                var crate = go.AddComponent<SupplyCrateBehaviour>();
                crate.Init(dropId, golden, (RelicType)subType, pos, hp);
                _crates[dropId] = crate;
            }
        }

        /// <summary>Client: body-block hit — report to host (host applies immediately).</summary>
        public void TryBlockSlamCrates(Player blocker)
        {
            if (blocker == null) return;
            PruneDict(_crates);
            var blockerPos = (Vector2)blocker.transform.position;
            int blockerId = RoundsCompat.GetPlayerId(blocker);
            float slamDamage = GallaTroConfig.BaseCrateHp * 0.55f;

            // Targets are collected first and hit afterwards because applying damage can lead to
            // RPC_CrateShattered removing entries from _crates, which must not happen while the
            // loop reads it.
            var toHit = new List<SupplyCrateBehaviour>();
            foreach (var kv in _crates)
            {
                var c = kv.Value;
                if (c == null || c.IsBroken) continue;
                if (Vector2.Distance(blockerPos, c.transform.position) <= 3.35f)
                    toHit.Add(c);
            }

            for (int i = 0; i < toHit.Count; i++)
            {
                var c = toHit[i];
                // The shockwave shows on every client that runs this, but only the host applies
                // damage and only the blocker's controlling client reports it, so a slam is never
                // counted once per client.
                VisualBurstEffects.SpawnShockwave(c.transform.position, new Color(1f, 0.9f, 0.45f), 0.3f, 2.4f, 0.22f);
                if (RoundsCompat.IsHostOrOffline()) HostApplyCrateDamage(c.DropId, slamDamage, blockerId, c.transform.position);
                else if (RoundsCompat.IsLocalControl(blocker))
                    ClientReportCrateHit(c.DropId, slamDamage, blockerId, c.transform.position);
            }
        }

        /// <summary>Client: inform host crate was hit so server state stays authoritative.</summary>
        public void ClientReportCrateHit(int dropId, float damage, int shooterId, Vector2 hitPos)
        {
            NetworkingManager.RPC(typeof(GallaTroManager), nameof(RPC_ClientCrateHitRequest), dropId, damage, shooterId, hitPos.x, hitPos.y);
        }

        [UnboundRPC]
        private static void RPC_ClientCrateHitRequest(int dropId, float damage, int shooterId, float x, float y)
        {
            // Non-host receivers drop the request, so only the host turns it into damage.
            if (Instance == null || !RoundsCompat.IsHostOrOffline()) return;
            Instance.HostApplyCrateDamage(dropId, damage, shooterId, new Vector2(x, y));
        }

        /// <summary>
        /// Works out the new HP from the crate's current value and broadcasts either the new HP or
        /// the shatter; every client, the host included, applies the result through the RPC
        /// handlers.
        /// </summary>
        public void HostApplyCrateDamage(int dropId, float damage, int shooterId, Vector2 hitPos)
        {
            if (!RoundsCompat.IsHostOrOffline()) return;
            if (!_crates.TryGetValue(dropId, out var crate) || crate == null || crate.IsBroken) return;

            // At least 1 damage counts per hit, so zero or negative damage still wears a crate
            // down. Example: CurrentHp 10 and damage 0.3 gives 9.
            float newHp = crate.CurrentHp - Mathf.Max(1f, damage);
            if (newHp <= 0f)
            {
                NetworkingManager.RPC(typeof(GallaTroManager), nameof(RPC_CrateShattered), dropId, shooterId);
            }
            else
            {
                NetworkingManager.RPC(typeof(GallaTroManager), nameof(RPC_CrateDamaged), dropId, newHp, hitPos.x, hitPos.y);
            }
        }

        [UnboundRPC]
        private static void RPC_CrateDamaged(int dropId, float newHp, float x, float y)
        {
            if (Instance == null) return;
            if (Instance._crates.TryGetValue(dropId, out var crate) && crate != null)
                crate.ApplySyncedDamage(newHp, new Vector2(x, y));
        }

        [UnboundRPC]
        private static void RPC_CrateShattered(int dropId, int breakerPlayerId)
        {
            if (Instance == null) return;
            if (Instance._crates.TryGetValue(dropId, out var crate) && crate != null)
            {
                Instance._crates.Remove(dropId);
                crate.Shatter(breakerPlayerId);
            }
        }

        /// <summary>
        /// Orbs are registered under the id the caller provides, and RPC_ClaimRelicOrb later
        /// removes them by that id.
        /// </summary>
        public void SpawnRelicOrbFromCrate(int orbId, RelicType relic, Vector2 pos, int breakerPlayerId)
        {
            var go = new GameObject("SV_RelicOrb_" + orbId);
            var orb = go.AddComponent<RelicOrbBehaviour>();
            orb.Init(orbId, relic, pos, breakerPlayerId);
            _orbs[orbId] = orb;
        }

        /// <summary>
        /// The host settles which player gets an orb; the claim RPC then grants the relic on every
        /// client.
        /// </summary>
        public void HostClaimRelicOrb(int orbId, RelicType relic, int playerId)
        {
            if (!RoundsCompat.IsHostOrOffline()) return;
            NetworkingManager.RPC(typeof(GallaTroManager), nameof(RPC_ClaimRelicOrb), orbId, (int)relic, playerId);
        }

        [UnboundRPC]
        private static void RPC_ClaimRelicOrb(int orbId, int relicInt, int playerId)
        {
            if (Instance == null) return;
            if (Instance._orbs.TryGetValue(orbId, out var orb))
            {
                Instance._orbs.Remove(orbId);
                if (orb != null) orb.MarkClaimedVisual();
            }

            var player = RoundsCompat.FindPlayerById(playerId);
            if (player != null)
            {
                var ctrl = PlayerRelicController.GetOrCreate(player);
                ctrl?.GrantRelic((RelicType)relicInt);
            }
        }

        public void HostActivateShrine(int dropId, ShrineType type, int playerId)
        {
            if (!RoundsCompat.IsHostOrOffline()) return;
            NetworkingManager.RPC(typeof(GallaTroManager), nameof(RPC_ActivateShrine), dropId, (int)type, playerId);
        }

        [UnboundRPC]
        private static void RPC_ActivateShrine(int dropId, int shrineInt, int playerId)
        {
            if (Instance == null) return;
            if (Instance._shrines.TryGetValue(dropId, out var sh))
            {
                Instance._shrines.Remove(dropId);
                if (sh != null) sh.CompleteVisual();
            }

            var type = (ShrineType)shrineInt;
            var meta = GallaTroCatalog.GetShrine(type);
            var player = RoundsCompat.FindPlayerById(playerId);
            if (player != null)
            {
                GallaTroHud.Instance?.ShowToast(
                    RoundsCompat.GetPlayerLabel(player) + " INVOKED " + meta.Name.ToUpperInvariant() + "!",
                    meta.Description, meta.Color, 2.8f);
                var ctrl = PlayerRelicController.GetOrCreate(player);
                ctrl?.ApplyShrineBlessing(type);
            }
        }

        #endregion

        #region Cards

        /// <summary>Queue a bonus pick (in sandbox, grant a legendary relic instead).</summary>
        public void RecordBonusCardPick(int playerId)
        {
            if (playerId < 0) return;

            if (IsInSandbox())
            {
                var player = RoundsCompat.FindPlayerById(playerId);
                if (player != null)
                {
                    var rel = PickRandomEnabledRelic(legendary: true);
                    var ctrl = PlayerRelicController.GetOrCreate(player);
                    ctrl?.GrantRelic(rel);
                }
                return;
            }

            // Repeat activations by one player add up to a cap of 3 queued bonus picks.
            if (_pendingBonusPicks.TryGetValue(playerId, out int count))
                _pendingBonusPicks[playerId] = Mathf.Min(count + 1, 3);
            else
                _pendingBonusPicks[playerId] = 1;
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Destroys every tracked drop object, empties the dictionaries, and resets each player's
        /// relic controller, so relics and blessings last only for the current point.
        /// </summary>
        public void CleanupArena(bool clearHud)
        {
            DestroyAllIn(_beacons);
            DestroyAllIn(_crates);
            DestroyAllIn(_orbs);
            DestroyAllIn(_shrines);

            if (PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                var players = PlayerManager.instance.players;
                for (int i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    if (p == null) continue;
                    var ctrl = p.GetComponent<PlayerRelicController>();
                    if (ctrl != null) ctrl.ResetAllForNewPoint();
                }
            }

            if (clearHud) GallaTroHud.Instance?.ClearImmediate();
        }

        /// <summary>
        /// Clears the dictionary after queuing the Destroy calls, so no stale entry stays even for
        /// objects already gone.
        /// </summary>
        private static void DestroyAllIn<T>(Dictionary<int, T> dict) where T : Component
        {
            foreach (var kv in dict)
            {
                if (kv.Value != null && kv.Value.gameObject != null) Destroy(kv.Value.gameObject);
            }
            dict.Clear();
        }

        #endregion

        #region Catalog helpers

        private static bool HasAnyEnabledRelic(bool legendary)
        {
            for (int i = 0; i < GallaTroCatalog.Relics.Length; i++)
            {
                var m = GallaTroCatalog.Relics[i];
                if (m.IsLegendary != legendary) continue;
                if (!GallaTroConfig.IsRelicEnabled(m.Type)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the pool from enabled relics of the requested tier, falls back to any enabled
        /// relic when that tier is empty, and returns OverdriveCore if nothing is enabled.
        /// </summary>
        private static RelicType PickRandomEnabledRelic(bool legendary)
        {
            var pool = new List<RelicType>();
            for (int i = 0; i < GallaTroCatalog.Relics.Length; i++)
            {
                var m = GallaTroCatalog.Relics[i];
                if (m.IsLegendary != legendary) continue;
                if (!GallaTroConfig.IsRelicEnabled(m.Type)) continue;
                pool.Add(m.Type);
            }
            if (pool.Count == 0)
            {
                for (int i = 0; i < GallaTroCatalog.Relics.Length; i++)
                {
                    var m = GallaTroCatalog.Relics[i];
                    if (!GallaTroConfig.IsRelicEnabled(m.Type)) continue;
                    pool.Add(m.Type);
                }
            }
            // Random.Range with int arguments excludes the upper bound, so the index always stays
            // inside the pool.
            if (pool.Count == 0) return RelicType.OverdriveCore;
            return pool[Random.Range(0, pool.Count)];
        }

        private static bool HasAnyEnabledShrine()
        {
            for (int i = 0; i < GallaTroCatalog.Shrines.Length; i++)
                if (GallaTroConfig.IsShrineEnabled(GallaTroCatalog.Shrines[i].Type)) return true;
            return false;
        }

        /// <summary>
        /// Picks uniformly among enabled shrines and returns Blood when none is enabled, which
        /// HostTriggerRandomDrop already prevents for automatic drops.
        /// </summary>
        private static ShrineType PickRandomEnabledShrine()
        {
            var pool = new List<ShrineType>();
            for (int i = 0; i < GallaTroCatalog.Shrines.Length; i++)
                if (GallaTroConfig.IsShrineEnabled(GallaTroCatalog.Shrines[i].Type))
                    pool.Add(GallaTroCatalog.Shrines[i].Type);
            if (pool.Count == 0) return ShrineType.Blood;
            return pool[Random.Range(0, pool.Count)];
        }

        #endregion
    }
}
