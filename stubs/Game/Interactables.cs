// Stand-in for the game's interactable objects: BaseInteractable (CanInteract, Interact) and each
// kind the stage places: chests, shrines, the microwave and the trader (the player's own rewards),
// boss spawners, the challenge shrine, statue, fight and coffin (they bring enemies), the exit
// portals (hidden until the stage's boss from its spawner dies), the crypt and the unlock stone.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Actors.Enemies;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using UnityEngine;

/// <summary>Something the player uses by walking up to it and pressing the use key.</summary>
public abstract class BaseInteractable : MonoBehaviour
{
    public bool used;        // one-shot objects can't be used again
    public string result;    // what the last use did

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanInteract() => gameObject.activeInHierarchy && !used && Ready();

    protected virtual bool Ready() => true;

    public abstract bool Interact();

    protected bool Done(string what)
    {
        used = true;
        result = what;
        return true;
    }

    protected bool Fail(string why)
    {
        result = why;
        return false;
    }

    protected Vector3 Beside => transform.position + Vector3.forward * 4f;
}

// ---------------------------------------------------------------- the player's own rewards

public class InteractableChest : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var w = GameStandIn.LocalWeapons();
        return w == null ? Fail("no weapons to improve") : Done("opened: " + w.AddOrUpgrade());
    }
}

public class InteractableShrineBalance : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var h = GameStandIn.LocalHealth();
        if (h == null) return Fail("no player");
        h.Heal(h.maxHp - h.hp, true);
        return Done("balance: health restored");
    }
}

public class InteractableShrineCursed : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var w = GameStandIn.LocalWeapons();
        if (w == null) return Fail("no weapons");
        w.damageMultiplier += 0.3f;
        var em = EnemyManager.Instance;
        if (em != null) em.extraPerWave += 2;
        return Done("cursed: +30% damage, bigger waves");
    }
}

public class InteractableShrineGreed : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var pm = PickupManager.Instance;
        if (pm == null) return Fail("nothing to be greedy for");
        pm.goldMultiplier += 0.5f;
        return Done("greed: +50% gold");
    }
}

public class InteractableShrineMagnet : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var pm = PickupManager.Instance;
        if (pm == null) return Fail("nothing to pull");
        return Done($"magnet: pulled in {pm.Collect(Vector3.zero, -1f)} drops");
    }
}

public class InteractableShrineMoai : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var h = GameStandIn.LocalHealth();
        if (h == null) return Fail("no player");
        h.maxHp += 20;
        h.Heal(20, true);
        return Done("moai: +20 max health");
    }
}

public class InteractableMicrowave : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var h = GameStandIn.LocalHealth();
        if (h == null) return Fail("no player");
        h.Heal(30, true);
        return Done("microwave: healed 30");
    }
}

public class InteractableShadyGuy : BaseInteractable
{
    public int price = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var pm = PickupManager.Instance;
        var w = GameStandIn.LocalWeapons();
        if (pm == null || w == null) return Fail("no trade");
        if (pm.gold < price) return Fail($"wants {price} gold, you have {pm.gold}");
        pm.gold -= price;
        return Done($"bought for {price} gold: " + w.AddOrUpgrade());
    }
}

// ---------------------------------------------------------------- objects that bring enemies

/// <summary>Spawns a boss beside it; when the stage's boss dies, its exit portals open.</summary>
public abstract class BossSpawnerBase : BaseInteractable
{
    public readonly List<ExitPortal> portals = new();
    public Enemy boss;
    bool _over;

    protected bool SpawnBossHere(EEnemy kind)
    {
        var em = EnemyManager.Instance;
        if (em == null) return Fail("no enemies here");
        boss = em.SpawnBoss(kind, em.waveNumber, EEnemyFlag.None, Beside, 0f);
        return boss == null ? Fail("the boss didn't come") : Done($"{kind} appeared");
    }

    protected void Update()
    {
        if (!used || _over || boss != null && !boss.IsDeadOrDyingNextFrame()) return;
        _over = true;
        Debug.Log(portals.Count > 0 ? "The boss is defeated: the exit portal is open" : "The boss is defeated");
        foreach (var p in portals) if (p != null) p.Open();
    }
}

public class InteractableBossSpawner : BossSpawnerBase
{
    static readonly EEnemy[] StageBosses = { EEnemy.Golem, EEnemy.Dragon };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact() => SpawnBossHere(StageBosses[Mathf.Max(0, MapController.stageIndex) % StageBosses.Length]);
}

public class InteractableBossSpawnerFinal : BossSpawnerBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact() => SpawnBossHere(EEnemy.Lich);
}

public class InteractableSkeletonKingStatue : BossSpawnerBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact() => SpawnBossHere(EEnemy.SkeletonKing);
}

public class InteractableCharacterFight : BossSpawnerBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact() => SpawnBossHere(EEnemy.Champion);
}

public class InteractableShrineChallenge : BaseInteractable
{
    static readonly EEnemy[] Kinds = { EEnemy.Goblin, EEnemy.Skeleton, EEnemy.Ghost };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var em = EnemyManager.Instance;
        if (em == null) return Fail("no enemies here");
        int n = 0;
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3f;
            var pos = transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 6f;
            if (em.SpawnEnemy(DataManager.Instance.GetEnemyData(Kinds[i % Kinds.Length]), pos, em.waveNumber, true, EEnemyFlag.Challenge, false, 0f) != null) n++;
        }
        return n == 0 ? Fail("nobody answered the challenge") : Done($"challenge: {n} enemies");
    }
}

public class InteractableCoffin : BaseInteractable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var em = EnemyManager.Instance;
        if (em == null) return Fail("the coffin is stuck");
        var e = em.SpawnEnemy(DataManager.Instance.GetEnemyData(EEnemy.Vampire), Beside, em.waveNumber, true, EEnemyFlag.Elite, false, 0f);
        return e == null ? Fail("the coffin is empty") : Done("a Vampire rose from the coffin");
    }
}

// ---------------------------------------------------------------- exits

/// <summary>An exit portal: placed hidden, opened by the game when the stage's boss dies.</summary>
public abstract class ExitPortal : BaseInteractable
{
    public bool open;

    public void Open()
    {
        open = true;
        gameObject.SetActive(true);
    }

    protected override bool Ready() => open;
}

public class InteractablePortal : ExitPortal
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        result = "to the next stage";
        MapController.LoadNextStage();
        return true;
    }
}

public class InteractablePortalFinal : ExitPortal
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        result = "to the final stage";
        MapController.LoadFinalStage();
        return true;
    }
}

// ---------------------------------------------------------------- the game's own (not shared)

/// <summary>Takes the player down into its crypt (its exit stands there).</summary>
public class InteractableCrypt : BaseInteractable
{
    public InteractableCryptLeave exit;

    public override bool Interact()
    {
        if (exit == null) return Fail("sealed");
        GameStandIn.MovePlayer(exit.transform.position + Vector3.forward * 2f);
        result = "went down into the crypt";
        return true;
    }
}

public class InteractableCryptLeave : BaseInteractable
{
    public InteractableCrypt crypt;

    public override bool Interact()
    {
        if (crypt == null) return Fail("no way out");
        GameStandIn.MovePlayer(crypt.transform.position + Vector3.forward * 2f);
        result = "climbed out of the crypt";
        return true;
    }
}

/// <summary>Unlocks the first locked character.</summary>
public class InteractableUnlock : BaseInteractable
{
    public override bool Interact()
    {
        var dm = DataManager.Instance;
        var c = dm != null ? dm.characters.Find(x => x != null && !x.unlocked) : null;
        if (c == null) return Fail("nothing left to unlock");
        c.unlocked = true;
        return Done($"unlocked {c.eCharacter}");
    }
}
