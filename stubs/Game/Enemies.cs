// Stand-in for the game's enemies: the enemy kinds (EEnemy, EEnemyFlag, EnemyData and
// DataManager.GetEnemyData), DamageContainer, the Enemy actor (walks to its target, takes damage,
// dies through its death paths, special attack when near), EnemyManager (ids, waves near the player,
// the spawn calls) and PickupManager (drops from dead enemies, collected near the player).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Actors.Enemies
{
    public enum EEnemy
    {
        Slime,
        Bat,
        Goblin,
        Skeleton,
        Ghost,
        Golem,
        Dragon,
        SkeletonKing,
        Champion,
        Vampire,
        Lich,
    }
}

namespace Assets.Scripts.Actors
{
    using Assets.Scripts.Actors.Enemies;

    /// <summary>One hit: how much, from what, whether it crit, and on which enemy.</summary>
    public class DamageContainer
    {
        public float damage;
        public string source;
        public bool crit;
        public Enemy enemy;

        public DamageContainer(float damage, string source)
        {
            this.damage = damage;
            this.source = source;
        }
    }
}

namespace Assets.Scripts.Actors.Enemies
{
    using global::Actors.Enemies;
    using Assets.Scripts.Managers;

    [Flags]
    public enum EEnemyFlag
    {
        None = 0,
        Elite = 1,
        Challenge = 2,
    }

    /// <summary>An enemy kind's numbers (an asset, like the game's other data).</summary>
    public class EnemyData : ScriptableObject
    {
        public EEnemy enemyName;
        public float hp;
        public float speed;
        public float damage;
        public int xp;
        public int gold;
    }

    /// <summary>An enemy: walks to its target, hits it when near, and dies through the death paths.</summary>
    public class Enemy : MonoBehaviour
    {
        const float AttackRange = 1.8f, AttackCooldown = 2f, DespawnRange = 60f, TeleportRange = 40f;

        public uint id;
        public EnemyData enemyData;
        public EEnemyFlag enemyFlag;
        public int waveNumber;
        public bool isBoss;
        public float hp, maxHp;
        public Rigidbody rb;
        public Rigidbody target;   // the body it walks to; the local player's when nothing else is set
        float _nextAttack, _nextCheck;
        bool _dying, _dead;
        int _diedFrame;

        public bool IsBoss() => isBoss;
        public bool IsDead() => _dead;
        public bool IsDeadOrDyingNextFrame() => _dead || _dying;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanTakeDamage() => !_dying && !_dead && gameObject.activeInHierarchy;

        void Update()
        {
            if (_dying)
            {
                if (!_dead && Time.frameCount > _diedFrame) DiedNextFrame();
                return;
            }
            if (target == null) target = GameStandIn.LocalBody();
            if (target == null || rb == null) return;
            Vector3 to = target.position - transform.position;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist > 0.01f) transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f);
            rb.velocity = dist > AttackRange ? to / dist * enemyData.speed : Vector3.zero;
            if (dist <= AttackRange && Time.time >= _nextAttack)
            {
                _nextAttack = Time.time + AttackCooldown;
                StartSpecialAttack();
            }
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 1f;
                if (isBoss) TryTeleport();
                else TryDespawn();
            }
        }

        /// <summary>Lands on whoever it targets; only the local player's own body is hurt here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSpecialAttack()
        {
            var body = GameStandIn.LocalBody();
            if (body == null || target != body) return;
            var health = GameStandIn.LocalHealth();
            if (health != null) health.TakeDamage(enemyData.damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(DamageContainer dc)
        {
            if (dc == null || !CanTakeDamage()) return;
            hp -= dc.damage;
            if (hp <= 0f)
            {
                hp = 0f;
                EnemyDied(dc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnemyDied() => Die(null, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnemyDied(DamageContainer dc) => Die(dc, true);

        /// <summary>Ends it without drops.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(string source) => Die(null, false);

        void Die(DamageContainer dc, bool drops)
        {
            if (_dying || _dead) return;
            _dying = true;
            hp = 0f;
            _diedFrame = Time.frameCount;
            if (rb != null) rb.velocity = Vector3.zero;
            var pm = PickupManager.Instance;
            if (drops && pm != null) pm.OnEnemyDied(this, dc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiedNextFrame()
        {
            _dead = true;
            ReleaseToPool();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseToPool()
        {
            var em = EnemyManager.Instance;
            if (em != null && em.enemies.TryGetValue(id, out var e) && e == this) em.enemies.Remove(id);
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        /// <summary>An enemy left far behind by its target goes away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDespawn()
        {
            if (isBoss || target == null || (target.position - transform.position).sqrMagnitude < DespawnRange * DespawnRange) return false;
            ReleaseToPool();
            return true;
        }

        /// <summary>A boss left far behind catches up instead.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTeleport()
        {
            if (target == null || (target.position - transform.position).sqrMagnitude < TeleportRange * TeleportRange) return false;
            TeleportToPlayer();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportToPlayer()
        {
            var body = target != null ? target : GameStandIn.LocalBody();
            if (body == null) return;
            Vector3 p = body.position + new Vector3(Random.Range(-8f, 8f), 0f, Random.Range(-8f, 8f));
            transform.position = p;
            if (rb != null) rb.position = p;
        }
    }
}

namespace Assets.Scripts.Managers
{
    using global::Actors.Enemies;
    using Assets.Scripts.Actors;
    using Assets.Scripts.Actors.Enemies;

    public partial class DataManager
    {
        // hp, speed, damage, xp per kind; gold is half the xp.
        static readonly (EEnemy e, float hp, float speed, float dmg, int xp)[] EnemyTable =
        {
            (EEnemy.Slime, 20f, 2.5f, 2f, 1), (EEnemy.Bat, 12f, 4f, 1f, 1), (EEnemy.Goblin, 28f, 3.5f, 3f, 2),
            (EEnemy.Skeleton, 35f, 3f, 4f, 2), (EEnemy.Ghost, 25f, 3f, 3f, 2), (EEnemy.Golem, 200f, 2f, 10f, 20),
            (EEnemy.Dragon, 250f, 2.5f, 12f, 25), (EEnemy.SkeletonKing, 250f, 2.5f, 10f, 25),
            (EEnemy.Champion, 120f, 3.5f, 8f, 15), (EEnemy.Vampire, 80f, 3f, 6f, 10), (EEnemy.Lich, 400f, 2f, 14f, 50),
        };
        readonly Dictionary<EEnemy, EnemyData> _enemies = new();

        public EnemyData GetEnemyData(EEnemy enemy)
        {
            if (_enemies.Count == 0)
                foreach (var (e, hp, speed, dmg, xp) in EnemyTable)
                {
                    var d = ScriptableObject.CreateInstance<EnemyData>();
                    d.name = e.ToString();
                    d.enemyName = e; d.hp = hp; d.speed = speed; d.damage = dmg; d.xp = xp; d.gold = (xp + 1) / 2;
                    _enemies[e] = d;
                }
            return _enemies.TryGetValue(enemy, out var data) ? data : null;
        }
    }

    /// <summary>Keeps the stage's enemies by id and sends a wave at the player every few seconds.</summary>
    public class EnemyManager : MonoBehaviour
    {
        static readonly EEnemy[] WaveKinds = { EEnemy.Slime, EEnemy.Bat, EEnemy.Goblin, EEnemy.Skeleton, EEnemy.Ghost };

        public static EnemyManager Instance;
        public readonly Dictionary<uint, Enemy> enemies = new();
        public bool enabledWaves = true;
        public int waveNumber;
        public float waveInterval = 6f;
        public int maxEnemies = 20;
        public int extraPerWave;   // raised by a cursed shrine
        float _nextWave;
        uint _nextId = 1;

        void Awake()
        {
            Instance = this;
            _nextWave = Time.time + 3f;
            gameObject.AddComponent<PickupManager>();
        }

        void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        void Update()
        {
            if (!enabledWaves || Time.time < _nextWave || MapGenerationController.isGenerating) return;
            var health = GameStandIn.LocalHealth();
            if (GameStandIn.LocalBody() == null || health == null || health.hp <= 0) return;
            _nextWave = Time.time + waveInterval;
            waveNumber++;
            int n = Mathf.Min(Mathf.Min(1 + waveNumber / 3, 3) + extraPerWave, maxEnemies - enemies.Count);
            int kinds = Mathf.Min(waveNumber, WaveKinds.Length);
            for (int i = 0; i < n; i++)
                SpawnEnemy(DataManager.Instance.GetEnemyData(WaveKinds[Random.Range(0, kinds)]), waveNumber, false, EEnemyFlag.None, true);
        }

        /// <summary>Spawns at a position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnEnemy(EnemyData enemyData, Vector3 position, int waveNumber, bool forceSpawn, EEnemyFlag flag, bool canBeElite, float extraSizeMultiplier)
        {
            if (enemyData == null || !forceSpawn && enemies.Count >= maxEnemies) return null;
            if (canBeElite && Random.value < 0.05f) flag |= EEnemyFlag.Elite;
            return Create(enemyData, position, waveNumber, flag, false, extraSizeMultiplier);
        }

        /// <summary>Spawns on a grid tile (2 units wide) 12-18 units from the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnEnemy(EnemyData enemyData, int waveNumber, bool forceSpawn, EEnemyFlag flag, bool canBeElite)
        {
            var body = GameStandIn.LocalBody();
            Vector3 c = body != null ? body.position : Vector3.zero;
            float a = Random.Range(0f, 2f * Mathf.PI), r = Random.Range(12f, 18f);
            var pos = new Vector3(Mathf.Round((c.x + Mathf.Cos(a) * r) / 2f) * 2f, 0f, Mathf.Round((c.z + Mathf.Sin(a) * r) / 2f) * 2f);
            return SpawnEnemy(enemyData, pos, waveNumber, forceSpawn, flag, canBeElite, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnBoss(EEnemy enemyName, int waveNumber, EEnemyFlag flag, Vector3 position, float extraSizeMultiplier)
        {
            var data = DataManager.Instance != null ? DataManager.Instance.GetEnemyData(enemyName) : null;
            return data == null ? null : Create(data, position, waveNumber, flag, true, extraSizeMultiplier);
        }

        Enemy Create(EnemyData data, Vector3 position, int wave, EEnemyFlag flag, bool boss, float extraSize)
        {
            bool elite = (flag & EEnemyFlag.Elite) != 0;
            var go = new GameObject(boss ? "Boss " + data.enemyName : elite ? "Elite " + data.enemyName : data.enemyName.ToString());
            go.transform.position = position;
            go.transform.localScale = Vector3.one * ((boss ? 2f : elite ? 1.4f : 1f) * (1f + extraSize));
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            var e = go.AddComponent<Enemy>();
            e.id = _nextId++;
            e.enemyData = data;
            e.enemyFlag = flag;
            e.waveNumber = wave;
            e.isBoss = boss;
            e.rb = rb;
            e.maxHp = e.hp = data.hp * (elite ? 3f : 1f) * (1f + 0.02f * wave);
            enemies[e.id] = e;
            return e;
        }
    }

    /// <summary>Drops from dead enemies (xp and sometimes gold), collected when the player comes near.</summary>
    public class PickupManager : MonoBehaviour
    {
        public static PickupManager Instance;
        public int xp, gold;
        public float goldMultiplier = 1f;
        public float pickupRange = 3f;
        public readonly List<(Vector3 pos, int xp, int gold)> drops = new();

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>Rolls the dead enemy's drops where it fell.</summary>
        public void OnEnemyDied(Enemy enemy, DamageContainer dc)
        {
            if (enemy == null || enemy.enemyData == null) return;
            int g = enemy.IsBoss() || Random.value < 0.5f ? Mathf.RoundToInt(enemy.enemyData.gold * goldMultiplier) : 0;
            drops.Add((enemy.transform.position, enemy.enemyData.xp, g));
        }

        /// <summary>Collects the drops within range (all of them when range is negative).</summary>
        public int Collect(Vector3 at, float range)
        {
            int n = drops.RemoveAll(d =>
            {
                Vector3 v = d.pos - at;
                v.y = 0f;
                if (range >= 0f && v.sqrMagnitude > range * range) return false;
                xp += d.xp;
                gold += d.gold;
                return true;
            });
            return n;
        }

        void Update()
        {
            var body = GameStandIn.LocalBody();
            if (body != null && drops.Count > 0) Collect(body.position, pickupRange);
        }
    }
}
