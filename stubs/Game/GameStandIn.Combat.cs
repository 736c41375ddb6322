// Stand-in for the game's stage objects and the player's hands in a fight: PlaceStageObjects (map
// generation places the stage's interactables and hidden exit portals with UnityEngine.Random),
// and for the example host Damage (the player is hit), UseNearest (the use key on the nearest
// object of a kind) and Describe (health, enemies and objects as text).
using System.Collections.Generic;
using System.Text;
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

public static partial class GameStandIn
{
    // ------------------------------------------------------------------ the local player

    /// <summary>The local player's rigidbody (what enemies walk to), null outside a run.</summary>
    public static Rigidbody LocalBody()
    {
        var p = MyPlayer.Instance;
        return p != null && p.playerMovement != null && p.playerMovement.rb != null ? p.playerMovement.rb : null;
    }

    public static PlayerHealth LocalHealth()
    {
        var p = MyPlayer.Instance;
        return p != null && p.inventory != null && p.inventory.playerHealth != null ? p.inventory.playerHealth : null;
    }

    public static WeaponInventory LocalWeapons()
    {
        var p = MyPlayer.Instance;
        return p != null && p.inventory != null && p.inventory.weaponInventory != null ? p.inventory.weaponInventory : null;
    }

    public static void MovePlayer(Vector3 position)
    {
        var p = MyPlayer.Instance;
        if (p == null) return;
        p.transform.position = position;
        var rb = LocalBody();
        if (rb != null) rb.position = position;
    }

    // ------------------------------------------------------------------ map generation

    /// <summary>The stage's objects at random spots within ~30 units of the origin (not on top of
    /// the player's start). The exit portals are placed hidden; the boss spawner opens them.</summary>
    public static void PlaceStageObjects(StageData stage)
    {
        float size = stage != null ? Mathf.Min(stage.size, 30f) : 30f;
        if (stage != null && stage.isFinal)
        {
            Place<InteractableBossSpawnerFinal>(size);
            Place<InteractableChest>(size);
            Place<InteractableMicrowave>(size);
            return;
        }
        var spawner = Place<InteractableBossSpawner>(size);
        foreach (var portal in new ExitPortal[] { Place<InteractablePortal>(size), Place<InteractablePortalFinal>(size) })
        {
            portal.gameObject.SetActive(false);
            spawner.portals.Add(portal);
        }
        Place<InteractableChest>(size);
        Place<InteractableChest>(size);
        Place<InteractableShrineBalance>(size);
        Place<InteractableShrineCursed>(size);
        Place<InteractableShrineGreed>(size);
        Place<InteractableShrineMagnet>(size);
        Place<InteractableShrineMoai>(size);
        Place<InteractableMicrowave>(size);
        Place<InteractableShadyGuy>(size);
        Place<InteractableShrineChallenge>(size);
        Place<InteractableSkeletonKingStatue>(size);
        Place<InteractableCharacterFight>(size);
        Place<InteractableCoffin>(size);
        Place<InteractableUnlock>(size);
        var crypt = Place<InteractableCrypt>(size);
        var exit = new GameObject("CryptLeave").AddComponent<InteractableCryptLeave>();
        exit.transform.position = crypt.transform.position + Vector3.down * 20f;   // the crypt is under it
        crypt.exit = exit;
        exit.crypt = crypt;
    }

    static T Place<T>(float size) where T : BaseInteractable
    {
        Vector3 p;
        do p = new Vector3(Random.Range(-size, size), 0f, Random.Range(-size, size));
        while (p.sqrMagnitude < 36f);
        var go = new GameObject(typeof(T).Name.Replace("Interactable", ""));
        go.transform.position = p;
        return go.AddComponent<T>();
    }

    // ------------------------------------------------------------------ the host's hands

    /// <summary>The local player is hit for that much (through PlayerHealth's own path).</summary>
    public static string Damage(float amount)
    {
        var h = LocalHealth();
        if (h == null) return "Not in a run";
        h.TakeDamage(amount);
        return $"HP {h.hp}/{h.maxHp}";
    }

    /// <summary>The use key on the nearest active object of that type (full or short name, e.g.
    /// "InteractableChest" or "Chest"), through the game's own CanInteract and Interact.</summary>
    public static string UseNearest(string typeName)
    {
        var body = LocalBody();
        if (body == null) return "Not in a run";
        BaseInteractable best = null;
        float bestDist = float.MaxValue;
        foreach (var i in Object.FindObjectsOfType<BaseInteractable>())
        {
            if (i == null) continue;
            string n = i.GetType().Name;
            if (n != typeName && n != "Interactable" + typeName) continue;
            float d = (i.transform.position - body.position).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        if (best == null) return $"No {typeName} here";
        string what = $"{best.GetType().Name} ({Mathf.Sqrt(bestDist):0.0} units away)";
        if (!best.CanInteract()) return what + ": can't be used now";
        best.result = null;
        bool ok = best.Interact();
        return what + ": " + (best.result ?? (ok ? "used" : "nothing happened"));
    }

    /// <summary>Health, the nearest enemies and the stage's objects, one per line.</summary>
    public static string Describe()
    {
        var body = LocalBody();
        if (body == null) return "Not in a run";
        var sb = new StringBuilder();
        var h = LocalHealth();
        var pm = PickupManager.Instance;
        var em = EnemyManager.Instance;
        sb.Append($"HP {(h != null ? h.hp : 0)}/{(h != null ? h.maxHp : 0)}");
        if (pm != null) sb.Append($" | xp {pm.xp} | gold {pm.gold}");
        if (em != null) sb.Append($" | wave {em.waveNumber}{(em.enabledWaves ? "" : " (waves off)")}");
        sb.AppendLine();
        var enemies = new List<Enemy>();
        if (em != null) foreach (var e in em.enemies.Values) if (e != null && !e.IsDeadOrDyingNextFrame()) enemies.Add(e);
        enemies.Sort((a, b) => Dist(a, body).CompareTo(Dist(b, body)));
        sb.AppendLine($"Enemies: {enemies.Count}");
        for (int i = 0; i < enemies.Count && i < 8; i++)
        {
            var e = enemies[i];
            var p = e.transform.position;
            sb.AppendLine($"  {e.gameObject.name} #{e.id} hp {e.hp:0}/{e.maxHp:0} at ({p.x:0.0}, {p.z:0.0}) {Mathf.Sqrt(Dist(e, body)):0.0} units");
        }
        sb.AppendLine("Objects:");
        foreach (var i in Object.FindObjectsOfType<BaseInteractable>())
        {
            var p = i.transform.position;
            sb.AppendLine($"  {i.GetType().Name} at ({p.x:0.0}, {p.z:0.0}) {Mathf.Sqrt(Dist(i, body)):0.0} units{(i.CanInteract() ? "" : " (can't be used)")}");
        }
        return sb.ToString().TrimEnd();
    }

    static float Dist(Component c, Rigidbody body) => (c.transform.position - body.position).sqrMagnitude;
}
