// Stand-in for the game's own classes (players, health, guns, blocks, projectiles, the managers
// and the card pick) so the mod runs here. Written from the mod's calls. The four methods the mod
// patches (HealthHandler.DoDamage, Block.RPCA_DoBlock, Gun.BulletInit, CharacterData.TouchGround)
// are what the host calls when a player is hit, blocks, fires and lands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;
    public PlayerSkin skin;
    public PlayerSkin GetTeamColors() => skin;
}

public class PlayerSkin
{
    public Color color;
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public PlayerVelocity playerVel;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public CharacterStatModifiers stats;
    public Block block;
    public Vector3 aimDirection = Vector3.right;
    public int jumps = 1;
    public int currentJumps = 1;
    public PhotonView view;
    public StunHandler stunHandler;

    /// <summary>The player lands: its jumps come back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchGround() { currentJumps = jumps; }
}

public class HealthHandler : MonoBehaviour
{
    private CharacterData Data => GetComponent<CharacterData>();

    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
        => DoDamage(damage, position, damagingWeapon, damagingPlayer, lethal);

    /// <summary>Takes the damage's length off health; a lethal hit that leaves none kills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon, Player damagingPlayer, bool lethal)
    {
        CharacterData data = Data;
        if (data == null || data.dead) return;
        data.health = Mathf.Max(0f, data.health - damage.magnitude);
        if (data.health <= 0f && lethal) data.dead = true;
    }

    public void Heal(float healAmount)
    {
        CharacterData data = Data;
        if (data != null && !data.dead) data.health = Mathf.Min(data.maxHealth, data.health + healAmount);
    }

    public void TakeForce(Vector2 force, ForceMode2D forceMode, bool forceIgnoreMass, bool ignoreBlock, float setFlying)
    {
        CharacterData data = Data;
        if (data != null && data.playerVel != null) data.playerVel.AddForce(force, forceMode);
    }
}

public class PlayerVelocity : MonoBehaviour
{
    public Vector2 velocity;
    public bool simulated = true;

    public void AddForce(Vector2 force, ForceMode2D mode)
        => velocity += mode == ForceMode2D.Impulse ? force : force * Time.deltaTime;
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
}

public class Gun : MonoBehaviour
{
    public Player player;
    public float damage = 1f;
    public float attackSpeed = 0.3f;
    public float projectileSpeed = 1f;
    public int reflects;
    public int numberOfProjectiles = 1;
    public float dmgMOnBounce = 1f;

    /// <summary>The gun fires: the bullet becomes this player's, with the gun's damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet, float damageM = 1f)
    {
        ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
        if (hit == null) return;
        hit.ownPlayer = player;
        hit.damage *= damage * damageM;
    }
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    public int currentAmmo = 3;
    public void ReloadAmmo(bool playSound = true) { currentAmmo = maxAmmo; }
}

public class CharacterStatModifiers : MonoBehaviour
{
    public float movementSpeed = 1f;
    public float lifeSteal;
}

public class Block : MonoBehaviour
{
    public float cdMultiplier = 1f;
    public int blocks;

    /// <summary>The player blocks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false) { if (firstBlock) blocks++; }
}

public class StunHandler : MonoBehaviour
{
    public float stunTime;
    public void AddStun(float duration) { stunTime = Mathf.Max(stunTime, duration); }
}

public class Gravity : MonoBehaviour
{
    public float gravityForce = 1f;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    private void Awake() { instance = this; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool battleOngoing;
    private void Awake() { instance = this; }
}

public enum PickerType { Team, Player }

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public bool IsPicking;
    /// <summary>The player id of every pick made, in order.</summary>
    public readonly List<int> picks = new List<int>();
    private void Awake() { instance = this; }

    /// <summary>The card pick: shows it for a frame, then records the pick.</summary>
    public IEnumerator DoPick(int picksToSet, int pickerID, PickerType pickerType)
    {
        for (int i = 0; i < picksToSet; i++)
        {
            IsPicking = true;
            yield return null;
            picks.Add(pickerID);
            IsPicking = false;
        }
    }
}

public class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;
    public int shownFor = -1;
    public bool isShowing;
    private void Awake() { instance = this; }
    public void Show(int pickerID, bool animateIn = false) { shownFor = pickerID; isShowing = true; }
    public void Hide() { isShowing = false; }
}

public class GM_Test : MonoBehaviour
{
    public static GM_Test instance;
    private void Awake() { instance = this; }
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;
    private void Awake() { instance = this; }
}

public class GamefeelManager : MonoBehaviour
{
    public static GamefeelManager instance;
    private void Awake() { instance = this; }
    /// <summary>
    /// GameFeel has an empty body in this stub, so the direction passed in has no effect here; in
    /// the game it is passed on to the screen-shake and other game-feel effects.
    /// </summary>
    public static void GameFeel(Vector2 direction) { }
}

public class HitInfo
{
    public Vector2 point;
    public Vector2 normal;
    public Collider2D collider;
}

public abstract class ProjectileHitSurface : MonoBehaviour
{
    public enum HasToStop { HasToStop, DoesNotHaveToStop }
    public abstract HasToStop HitSurface(HitInfo hit, GameObject projectile);
}

public class ProjectileHit : MonoBehaviour
{
    private readonly List<Action<HitInfo>> _hitActions = new List<Action<HitInfo>>();
    public float damage = 55f;
    public float dealDamageMultiplierr = 1f;
    public Player ownPlayer;
    public Color projectileColor = Color.white;
    public float sinceReflect;

    public void AddHitActionWithData(Action<HitInfo> action) => _hitActions.Add(action);

    /// <summary>Host-side: the bullet strikes hit.collider.</summary>
    public void Hit(HitInfo hit)
    {
        if (hit.collider != null)
            foreach (ProjectileHitSurface surface in hit.collider.gameObject.GetComponents<ProjectileHitSurface>())
                surface.HitSurface(hit, gameObject);
        foreach (Action<HitInfo> action in _hitActions.ToArray()) action(hit);
    }
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    private void Update() { transform.position += velocity * Time.deltaTime; }
}

public class RayCastTrail : MonoBehaviour
{
    public int teamID;
    /// <summary>
    /// MoveRay has an empty body in this stub; in the game it casts a ray along the bullet's
    /// movement each frame and reports what it strikes. Here a bullet only hits something when
    /// ProjectileHit.Hit is called directly.
    /// </summary>
    public void MoveRay() { }
}

public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;
}
