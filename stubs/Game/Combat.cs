// Stand-in for the game's combat side of the player and the run's end: PlayerHealth (damage, heal,
// death), the weapons (WeaponInventory ticking each WeaponBase on its cooldown, hitting the nearest
// enemy), GameManager.OnDied, the DeathScreen (Restart, Main menu), the pause menu's Restart and
// MapController.RestartRun (the same run again from its first stage).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Managers;
using Assets.Scripts.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Assets.Scripts.Inventory__Items__Pickups
{
    /// <summary>The player's health; at 0 the player dies and the run ends.</summary>
    public class PlayerHealth : MonoBehaviour
    {
        public int hp = 100;
        public int maxHp = 100;
        bool _dead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanTakeDamage() => !_dead && hp > 0;

        public void TakeDamage(float damage)
        {
            if (!CanTakeDamage()) return;
            hp = Mathf.Max(0, hp - Mathf.Max(1, Mathf.RoundToInt(damage)));
            var player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
            if (player != null && player.playerRenderer != null) player.playerRenderer.DamageFlash();
            if (hp <= 0) PlayerDied();
        }

        public void Heal(int amount, bool showText)
        {
            if (_dead || amount <= 0) return;
            hp = Mathf.Min(maxHp, hp + amount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerDied()
        {
            if (_dead) return;
            _dead = true;
            hp = 0;
            Debug.Log("You died");
            GameManager.Instance.OnDied();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer()
        {
            hp = 0;
            PlayerDied();
        }
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Weapons
{
    /// <summary>The player's weapons: each is used whenever its cooldown is over.</summary>
    public class WeaponInventory : MonoBehaviour
    {
        public readonly List<WeaponBase> weapons = new();
        public float damageMultiplier = 1f;

        void Awake()
        {
            if (weapons.Count == 0) weapons.Add(new WeaponBase(this, "Sword", 12f, 0.4f, 8f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            foreach (var w in weapons)
            {
                if (Time.time < w.nextUse) continue;
                w.nextUse = Time.time + w.cooldown;
                w.Use();
            }
        }

        /// <summary>A chest's or trader's reward: the Bow when it's missing, else a level on every weapon.</summary>
        public string AddOrUpgrade()
        {
            if (weapons.Find(w => w.name == "Bow") == null)
            {
                weapons.Add(new WeaponBase(this, "Bow", 6f, 0.8f, 14f));
                return "got a Bow";
            }
            foreach (var w in weapons)
            {
                w.level++;
                w.damage *= 1.25f;
            }
            return "weapons levelled up";
        }
    }

    /// <summary>One weapon: each use hits the nearest enemy in range.</summary>
    public class WeaponBase
    {
        public WeaponInventory owner;
        public string name;
        public float damage, cooldown, range;
        public float critChance = 0.1f;
        public int level = 1;
        public float nextUse;

        public WeaponBase(WeaponInventory owner, string name, float damage, float cooldown, float range)
        {
            this.owner = owner;
            this.name = name;
            this.damage = damage;
            this.cooldown = cooldown;
            this.range = range;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            var em = EnemyManager.Instance;
            var body = GameStandIn.LocalBody();
            if (em == null || body == null) return;
            Enemy best = null;
            float bestDist = range * range;
            foreach (var e in em.enemies.Values)
            {
                if (e == null || !e.CanTakeDamage()) continue;
                float d = (e.transform.position - body.position).sqrMagnitude;
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = e;
                }
            }
            if (best == null) return;
            bool crit = Random.value < critChance;
            float mult = owner != null ? owner.damageMultiplier : 1f;
            best.Damage(new DamageContainer(damage * mult * (crit ? 2f : 1f), name) { crit = crit, enemy = best });
        }
    }
}

/// <summary>The run's manager: the player's death ends the run.</summary>
public class GameManager : MonoBehaviour
{
    static GameManager _instance;
    public bool gameOver;

    /// <summary>The run scene's manager (made on first use; goes with the scene).</summary>
    public static GameManager Instance
    {
        get
        {
            if (_instance == null) _instance = new GameObject("GameManager").AddComponent<GameManager>();
            return _instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDied()
    {
        if (gameOver) return;
        gameOver = true;
        MyTime.Pause();
        DeathScreen.Show();
    }
}

/// <summary>Shown when the run ends: Restart (the same run again) or back to the main menu.</summary>
public class DeathScreen : MonoBehaviour
{
    public static DeathScreen Show()
    {
        var go = GameStandIn.NewCanvas("DeathScreen", 50);
        var screen = go.AddComponent<DeathScreen>();
        GameStandIn.MakeLabel(go.transform, "You died", 80f, -200f, 800f, 90f, 72f);
        var pm = PickupManager.Instance;
        if (pm != null) GameStandIn.MakeLabel(go.transform, $"Stage {MapController.GetStageIndex() + 1} | xp {pm.xp} | gold {pm.gold}", 80f, -300f, 800f, 50f, 32f);
        GameStandIn.MakeButton<MyButton>(go.transform, "Restart", 80f, -400f, screen.Restart);
        GameStandIn.MakeButton<MyButton>(go.transform, "Main menu", 80f, -490f, screen.MainMenu);
        return screen;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Restart()
    {
        Destroy(gameObject);
        MapController.RestartRun();
    }

    public void MainMenu()
    {
        MyTime.Unpause();
        SceneManager.LoadScene("MainMenu");
    }
}

public partial class PauseUi
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Restart()
    {
        Resume();
        MapController.RestartRun();
    }
}

namespace Assets.Scripts.Managers
{
    public partial class MapController
    {
        /// <summary>The same run (map, tier, challenge, music) again from its first stage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RestartRun()
        {
            var run = currentRun;
            if (run == null || run.mapData == null) return;
            Debug.Log("Restarting the run");
            StartNewMap(new RunConfig
            {
                mapData = run.mapData,
                stageData = run.mapData.stages[0],
                mapTierIndex = run.mapTierIndex,
                musicTrackIndex = run.musicTrackIndex,
                challenge = run.challenge,
            });
        }
    }
}
