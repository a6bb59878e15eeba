/*
 * Looks up the game's player, health, velocity, gun-ammo and damage members by reflection, once,
 * so that the same helper calls work whether a build exposes a field or a property, or a shorter
 * or longer damage overload. Every public helper calls EnsureInitialized first. It then tries the
 * field, then the property, and falls back to a fixed default (-1, 100, zero, true or false) when
 * neither was found. Damage goes through CallTakeDamage unless block is ignored, and otherwise
 * through the TakeDamage overload whose third parameter is a GameObject. The other helpers read
 * Photon state and the player list to report host status, local control, labels, accent colors and
 * living players.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GallaTro.Compat
{
    /// <summary>
    /// Reflection access to Rounds member names that differ between game versions.
    /// (PlayerVelocity.velocity, CharacterData.maxHealth, GunAmmo fields, CallTakeDamage.)
    /// </summary>
    internal static class RoundsCompat
    {
        /// <summary>
        /// Set before any lookup runs, so every later call returns at once even if some members
        /// were not found; lookups are never retried.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Members come in field/property pairs; getters use the field when found and only fall
        /// back to the property when the field lookup gave null.
        /// </summary>
        private static FieldInfo _playerIdField;
        private static PropertyInfo _playerIdProp;
        private static FieldInfo _teamIdField;
        private static PropertyInfo _teamIdProp;

        private static FieldInfo _maxHealthField;   // CharacterData.maxHealth
        private static PropertyInfo _maxHealthProp; // CharacterData.MaxHealth

        private static FieldInfo _playerVelField;       // PlayerVelocity.velocity
        private static FieldInfo _playerVelSimulatedField; // PlayerVelocity.simulated
        private static FieldInfo _gunAmmoCurrentField;  // GunAmmo.currentAmmo
        private static FieldInfo _gunAmmoFieldOnGun;    // Gun.gunAmmo

        private static MethodInfo _playerVelAddForce2;  // PlayerVelocity.AddForce(Vector2, ForceMode2D)

        private static MethodInfo _callTakeDamageMethod;
        /// <summary>
        /// Holds 5 or 6 and tells DealDamage how many arguments to pass; it stays 0 when no
        /// matching overload exists.
        /// </summary>
        private static int _callTakeDamageParamCount;
        private static Type _damageSourceType; // damage source parameter type of the longer overloads, if present

        /// <summary>
        /// Kept only for an overload of 6 or 7 parameters whose third parameter is a GameObject, so
        /// the argument order DealDamage builds lines up.
        /// </summary>
        private static MethodInfo _takeDamage6Or7Method;
        private static int _takeDamageParamCount;

        public static void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            // The AccessTools lookups return null when a member is absent, and every getter below
            // relies on those null checks.
            Type playerType = typeof(Player);
            _playerIdField = HarmonyLib.AccessTools.Field(playerType, "playerID");
            _playerIdProp = HarmonyLib.AccessTools.Property(playerType, "PlayerID");
            _teamIdField = HarmonyLib.AccessTools.Field(playerType, "teamID");
            _teamIdProp = HarmonyLib.AccessTools.Property(playerType, "TeamID");

            Type charDataType = typeof(CharacterData);
            _maxHealthField = HarmonyLib.AccessTools.Field(charDataType, "maxHealth");
            _maxHealthProp = HarmonyLib.AccessTools.Property(charDataType, "MaxHealth");

            Type pvType = typeof(PlayerVelocity);
            _playerVelField = HarmonyLib.AccessTools.Field(pvType, "velocity");
            _playerVelSimulatedField = HarmonyLib.AccessTools.Field(pvType, "simulated");
            _playerVelAddForce2 = HarmonyLib.AccessTools.Method(pvType, "AddForce",
                new Type[] { typeof(Vector2), typeof(ForceMode2D) });

            _gunAmmoCurrentField = HarmonyLib.AccessTools.Field(typeof(GunAmmo), "currentAmmo");
            _gunAmmoFieldOnGun = HarmonyLib.AccessTools.Field(typeof(Gun), "gunAmmo");

            // HealthHandler.CallTakeDamage variants
            MethodInfo[] methods = typeof(HealthHandler).GetMethods(BindingFlags.Instance | BindingFlags.Public);
            // The first public instance CallTakeDamage with 5 or 6 parameters wins, and break
            // keeps later overloads from replacing it. With 6 parameters, the last parameter's
            // type is recorded so DealDamage can construct an instance for it.
            foreach (MethodInfo m in methods)
            {
                if (m.Name == "CallTakeDamage")
                {
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 5 || p.Length == 6)
                    {
                        _callTakeDamageMethod = m;
                        _callTakeDamageParamCount = p.Length;
                        if (p.Length == 6)
                        {
                            _damageSourceType = p[5].ParameterType;
                        }
                        break;
                    }
                }
            }

            // Same scan for TakeDamage; a 7-parameter match writes its last parameter type into
            // the same _damageSourceType field.
            foreach (MethodInfo m in methods)
            {
                if (m.Name == "TakeDamage")
                {
                    ParameterInfo[] p = m.GetParameters();
                    if ((p.Length == 6 || p.Length == 7) && p[2].ParameterType == typeof(GameObject))
                    {
                        _takeDamage6Or7Method = m;
                        _takeDamageParamCount = p.Length;
                        if (p.Length == 7)
                        {
                            _damageSourceType = p[6].ParameterType;
                        }
                        break;
                    }
                }
            }

            // Resolve Input.GetKeyDown once across the known assemblies.
            Type inputType =
                Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule") ??
                Type.GetType("UnityEngine.Input, UnityEngine.CoreModule") ??
                Type.GetType("UnityEngine.Input, UnityEngine");
            // The type names are tried in order and the first that resolves is used; if none
            // resolves, _getKeyDownMethod stays null and IsKeyDown always returns false.
            if (inputType != null)
            {
                _getKeyDownMethod = inputType.GetMethod("GetKeyDown", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(KeyCode) }, null);
            }
        }

        private static MethodInfo _getKeyDownMethod;

        /// <summary>
        /// The cast unboxes, so the member must hold an int; -1 stands for a null player or a build
        /// with neither member.
        /// </summary>
        public static int GetPlayerId(Player player)
        {
            if (player == null) return -1;
            EnsureInitialized();
            if (_playerIdField != null) return (int)_playerIdField.GetValue(player);
            if (_playerIdProp != null) return (int)_playerIdProp.GetValue(player, null);
            return -1;
        }

        public static int GetTeamId(Player player)
        {
            if (player == null) return -1;
            EnsureInitialized();
            if (_teamIdField != null) return (int)_teamIdField.GetValue(player);
            if (_teamIdProp != null) return (int)_teamIdProp.GetValue(player, null);
            return -1;
        }

        /// <summary>
        /// Returns 100 both for a null CharacterData and when neither member exists, so callers
        /// cannot tell those cases from a real 100.
        /// </summary>
        public static float GetMaxHealth(CharacterData data)
        {
            if (data == null) return 100f;
            EnsureInitialized();
            if (_maxHealthField != null) return (float)_maxHealthField.GetValue(data);
            if (_maxHealthProp != null) return (float)_maxHealthProp.GetValue(data, null);
            return 100f;
        }

        /// <summary>
        /// When only a read-only property exists, nothing is written and the call returns without
        /// error.
        /// </summary>
        public static void SetMaxHealth(CharacterData data, float value)
        {
            if (data == null) return;
            EnsureInitialized();
            if (_maxHealthField != null)
            {
                _maxHealthField.SetValue(data, value);
            }
            else if (_maxHealthProp != null && _maxHealthProp.CanWrite)
            {
                _maxHealthProp.SetValue(data, value, null);
            }
        }

        /// <summary>
        /// Any missing link in player.data.playerVel, or a missing velocity field, yields
        /// Vector2.zero.
        /// </summary>
        public static Vector2 GetPlayerVelocity(Player player)
        {
            if (player == null || player.data == null || player.data.playerVel == null) return Vector2.zero;
            EnsureInitialized();
            if (_playerVelField != null) return (Vector2)_playerVelField.GetValue(player.data.playerVel);
            return Vector2.zero;
        }

        public static void SetPlayerVelocity(Player player, Vector2 vel)
        {
            if (player == null || player.data == null || player.data.playerVel == null) return;
            EnsureInitialized();
            if (_playerVelField != null) _playerVelField.SetValue(player.data.playerVel, vel);
        }

        /// <summary>
        /// A missing simulated field counts as simulated (true), while a missing player or velocity
        /// component gives false.
        /// </summary>
        public static bool IsPlayerSimulated(Player player)
        {
            if (player == null || player.data == null || player.data.playerVel == null) return false;
            EnsureInitialized();
            if (_playerVelSimulatedField != null) return (bool)_playerVelSimulatedField.GetValue(player.data.playerVel);
            return true;
        }

        /// <summary>
        /// TakeForce on the health handler is preferred and returns early, so the reflected
        /// AddForce runs only when there is no health handler.
        /// </summary>
        public static void AddPlayerForce(Player player, Vector2 force, ForceMode2D mode = ForceMode2D.Impulse)
        {
            if (player == null || player.data == null) return;
            EnsureInitialized();
            if (player.data.healthHandler != null)
            {
                player.data.healthHandler.TakeForce(force, mode, true, true, 0f);
                return;
            }
            if (player.data.playerVel != null && _playerVelAddForce2 != null)
            {
                _playerVelAddForce2.Invoke(player.data.playerVel, new object[] { force, mode });
            }
        }

        public static Gun GetPlayerGun(Player player)
        {
            if (player == null || player.data == null || player.data.weaponHandler == null) return null;
            return player.data.weaponHandler.gun;
        }

        /// <summary>
        /// Uses the gun's gunAmmo field when it holds a GunAmmo, otherwise searches the gun's
        /// children, which can still yield null.
        /// </summary>
        public static GunAmmo GetPlayerGunAmmo(Player player)
        {
            Gun gun = GetPlayerGun(player);
            if (gun == null) return null;
            EnsureInitialized();
            if (_gunAmmoFieldOnGun != null)
            {
                GunAmmo ammo = _gunAmmoFieldOnGun.GetValue(gun) as GunAmmo;
                if (ammo != null) return ammo;
            }
            return gun.GetComponentInChildren<GunAmmo>();
        }

        public static void RefillAmmo(Player player)
        {
            GunAmmo ammo = GetPlayerGunAmmo(player);
            if (ammo == null) return;
            EnsureInitialized();
            try
            {
                // ReloadAmmo runs first, then currentAmmo is set straight to maxAmmo; an exception
                // from either step is swallowed and leaves the ammo wherever it got to.
                ammo.ReloadAmmo(false);
                if (_gunAmmoCurrentField != null)
                {
                    _gunAmmoCurrentField.SetValue(ammo, ammo.maxAmmo);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When ignoreBlock is false and CallTakeDamage exists, that overload is called and
        /// TakeDamage is skipped; otherwise TakeDamage receives ignoreBlock as its sixth argument.
        /// If neither was found nothing happens, and any exception from the reflected call is
        /// swallowed.
        /// </summary>
        public static void DealDamage(HealthHandler target, Vector2 damage, Vector2 position,
            GameObject weapon, Player attacker, bool lethal = true, bool ignoreBlock = false)
        {
            if (target == null) return;
            EnsureInitialized();
            try
            {
                if (!ignoreBlock && _callTakeDamageMethod != null)
                {
                    if (_callTakeDamageParamCount == 5)
                    {
                        _callTakeDamageMethod.Invoke(target,
                            new object[] { damage, position, weapon, attacker, lethal });
                    }
                    else if (_callTakeDamageParamCount == 6)
                    {
                        // The extra source argument is a new instance of the recorded parameter
                        // type made through its parameterless constructor, or null when no type
                        // was recorded.
                        object dmgSource = _damageSourceType != null ? Activator.CreateInstance(_damageSourceType) : null;
                        _callTakeDamageMethod.Invoke(target,
                            new object[] { damage, position, weapon, attacker, lethal, dmgSource });
                    }
                    return;
                }

                if (_takeDamage6Or7Method != null)
                {
                    if (_takeDamageParamCount == 6)
                    {
                        _takeDamage6Or7Method.Invoke(target,
                            new object[] { damage, position, weapon, attacker, lethal, ignoreBlock });
                    }
                    else if (_takeDamageParamCount == 7)
                    {
                        object dmgSource = _damageSourceType != null ? Activator.CreateInstance(_damageSourceType) : null;
                        _takeDamage6Or7Method.Invoke(target,
                            new object[] { damage, position, weapon, attacker, lethal, ignoreBlock, dmgSource });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Reflection wrapper around the game's Input.GetKeyDown, compatible across Unity versions.</summary>
        public static bool IsKeyDown(KeyCode key)
        {
            EnsureInitialized();
            if (_getKeyDownMethod == null) return false;
            try
            {
                // Invoke wraps exceptions thrown by the target, and any failure here is reported
                // as the key not being pressed.
                return (bool)_getKeyDownMethod.Invoke(null, new object[] { key });
            }
            catch
            {
                return false;
            }
        }

        public static Player FindPlayerById(int playerId)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return null;
            List<Player> players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                // Linear scan through GetPlayerId, so the first match wins on duplicate ids, and a
                // player whose id cannot be read (-1) only matches a request for -1.
                if (p != null && GetPlayerId(p) == playerId) return p;
            }
            return null;
        }

        /// <summary>Best-effort display name: Photon nickname else P1/P2...</summary>
        public static string GetPlayerLabel(Player player)
        {
            if (player == null) return "Player";
            try
            {
                if (player.data != null && player.data.view != null && player.data.view.Owner != null &&
                    !string.IsNullOrEmpty(player.data.view.Owner.NickName))
                {
                    return player.data.view.Owner.NickName;
                }
            }
            catch
            {
            }
            // Falls back to a one-based label: id 0 gives P1, id 2 gives P3, and an unreadable id
            // of -1 gives P0.
            int id = GetPlayerId(player);
            return "P" + (id + 1);
        }

        /// <summary>Tint derived from the player skin color, with stable fallbacks.</summary>
        public static Color GetPlayerAccentColor(Player player)
        {
            if (player == null) return Color.white;
            try
            {
                // An exception from GetTeamColors is swallowed and handled the same as a null
                // skin.
                PlayerSkin skin = player.GetTeamColors();
                if (skin != null)
                {
                    return skin.color;
                }
            }
            catch
            {
            }
            int id = GetPlayerId(player);
            Color[] fallbacks = new Color[]
            {
                new Color(0.28f, 0.72f, 1f),
                new Color(1f, 0.36f, 0.32f),
                new Color(0.32f, 0.92f, 0.52f),
                new Color(1f, 0.82f, 0.25f)
            };
            // Mathf.Abs keeps the index in range for negative ids: id 5 gives 5 % 4 = 1, the
            // second color, and -1 also gives 1.
            return fallbacks[Mathf.Abs(id) % fallbacks.Length];
        }

        public static bool IsHostOrOffline()
        {
            // True offline, when not in a Photon room, or when this client is the master; only a
            // non-master client inside a room gets false.
            return Photon.Pun.PhotonNetwork.OfflineMode || !Photon.Pun.PhotonNetwork.InRoom ||
                   Photon.Pun.PhotonNetwork.IsMasterClient;
        }

        /// <summary>A player who is actually in the round: not dead and the rig is active.</summary>
        public static bool IsPlayerAlive(Player player)
        {
            if (player == null || player.data == null) return false;
            // Both checks are needed, because a player that is not dead can still have an inactive
            // GameObject or parent.
            return !player.data.dead && player.gameObject.activeInHierarchy;
        }

        /// <summary>True when this client simulates the player (local/offline).</summary>
        public static bool IsLocalControl(Player player)
        {
            if (player == null || player.data == null) return false;
            // Inside an online room only players whose PhotonView this client owns count as local;
            // outside one every player does.
            if (!Photon.Pun.PhotonNetwork.OfflineMode && Photon.Pun.PhotonNetwork.InRoom)
            {
                return player.data.view != null && player.data.view.IsMine;
            }
            return true;
        }
    }
}
