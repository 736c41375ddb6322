// Stand-in for the game's player: MyPlayer, its character model (PlayerRenderer), movement
// (PlayerMovement on a Rigidbody, steered by the host's walk command), inventory (health and
// weapons), the following camera and the minimap camera with its player icon and edge arrows.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Builds and dresses the character model under its own object.</summary>
public class PlayerRenderer : MonoBehaviour
{
    public PlayerMovement playerMovement;
    public CharacterData characterData;
    public SkinData skinData;
    public GameObject rendererObject;
    public Renderer renderer;
    public Renderer hatRenderer;
    public Transform hatTransform;
    public bool isDamageFlash;
    public bool moving;
    float _flashUntil;

    /// <summary>Replaces the model with the character's: a body and a hat under an object named after it.</summary>
    public void SetCharacter(CharacterData data, PlayerMovement movement, Vector3 forward)
    {
        if (data == null) return;
        if (movement != null) playerMovement = movement;
        characterData = data;
        skinData = null;
        if (rendererObject != null) DestroyImmediate(rendererObject);
        rendererObject = new GameObject(data.eCharacter.ToString());
        rendererObject.transform.SetParent(transform, false);
        renderer = Part(PrimitiveType.Capsule, "Body", rendererObject.transform, new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 1f));
        hatRenderer = Part(PrimitiveType.Cube, "Hat", rendererObject.transform, new Vector3(0f, 2.1f, 0f), new Vector3(0.6f, 0.3f, 0.6f));
        hatTransform = hatRenderer.transform;
        ForceRotation(forward);
        ResetMaterial();
    }

    static Renderer Part(PrimitiveType type, string name, Transform parent, Vector3 pos, Vector3 scale)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        var col = go.GetComponent<Collider>();
        if (col != null) DestroyImmediate(col);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        return go.GetComponent<Renderer>();
    }

    public void SetSkin(SkinData skin)
    {
        skinData = skin;
        ResetMaterial();
    }

    /// <summary>Puts the character's (or skin's) colours back, ending a damage flash.</summary>
    public void ResetMaterial()
    {
        isDamageFlash = false;
        if (characterData == null) return;
        Color c = skinData != null ? skinData.color : characterData.color;
        if (renderer != null) renderer.material.color = c;
        if (hatRenderer != null) hatRenderer.material.color = c * 0.6f;
    }

    /// <summary>Turns the model white for a moment (for the player's health to call on a hit).</summary>
    public void DamageFlash()
    {
        if (renderer == null) return;
        isDamageFlash = true;
        _flashUntil = Time.time + 0.15f;
        renderer.material.color = Color.white;
    }

    public void ForceMoving(bool isMoving) => moving = isMoving;

    public void ForceRotation(Vector3 direction)
    {
        direction.y = 0f;
        if (rendererObject != null && direction.sqrMagnitude > 0.0001f)
            rendererObject.transform.rotation = Quaternion.LookRotation(direction);
    }

    void Update()
    {
        if (isDamageFlash && Time.time >= _flashUntil) ResetMaterial();
        if (playerMovement == null) return;
        ForceMoving(playerMovement.moving);
        if (playerMovement.moving) ForceRotation(playerMovement.direction);
    }
}

/// <summary>Walks the player's rigidbody the way the player steers (GameStandIn.Walk).</summary>
public class PlayerMovement : MonoBehaviour
{
    public Rigidbody rb;
    public float speed = 6f;
    public Vector3 direction = Vector3.forward;
    public bool moving;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MovementTick()
    {
        Vector3 input = Vector3.ClampMagnitude(GameStandIn.WalkInput, 1f);
        moving = input.sqrMagnitude > 0.0001f;
        if (moving) direction = input.normalized;
        if (rb != null) rb.velocity = input * speed;
    }
}

/// <summary>Keeps the main camera behind and above its target.</summary>
public class CameraFollow : MonoBehaviour
{
    public Transform target;
    public Vector3 offset = new(0f, 10f, -8f);

    void LateUpdate()
    {
        if (target == null) return;
        transform.position = target.position + offset;
        transform.rotation = Quaternion.LookRotation(-offset);
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups
{
    public class PlayerInventory
    {
        public PlayerHealth playerHealth;
        public Weapons.WeaponInventory weaponInventory;
    }
}

namespace Assets.Scripts.Actors.Player
{
    public class MyPlayer : MonoBehaviour
    {
        public static MyPlayer Instance;
        public PlayerRenderer playerRenderer;
        public PlayerMovement playerMovement;
        public Assets.Scripts.Inventory__Items__Pickups.PlayerInventory inventory;

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        void Update()
        {
            if (playerMovement != null) playerMovement.MovementTick();
            if (inventory != null && inventory.weaponInventory != null) inventory.weaponInventory.Tick();
        }
    }
}

namespace Assets.Scripts.Camera
{
    using Assets.Scripts.Actors.Player;

    /// <summary>The top-down minimap: follows the player, whose icon floats above them on the
    /// minimap layer, and shows edge arrows toward tracked targets.</summary>
    public class MinimapCamera : MonoBehaviour
    {
        public const int Layer = 9;
        public const float IconHeight = 20f;
        public float edge = 25f;
        public Transform playerIcon;
        readonly Dictionary<IntPtr, (Transform target, GameObject arrow)> _arrows = new();

        public void AddArrow(Transform target, Color color)
        {
            if (target == null) return;
            RemoveArrow(target);
            var arrow = GameObject.CreatePrimitive(PrimitiveType.Cube);
            arrow.name = "MinimapArrow";
            arrow.layer = Layer;
            var col = arrow.GetComponent<Collider>();
            if (col != null) DestroyImmediate(col);
            arrow.transform.localScale = new Vector3(1f, 0.2f, 2f);
            arrow.GetComponent<Renderer>().material.color = color;
            _arrows[target.Pointer] = (target, arrow);
        }

        public void RemoveArrow(Transform target)
        {
            if (target == null || !_arrows.TryGetValue(target.Pointer, out var a)) return;
            if (a.arrow != null) Destroy(a.arrow);
            _arrows.Remove(target.Pointer);
        }

        void LateUpdate()
        {
            var player = MyPlayer.Instance;
            if (player == null) return;
            Vector3 p = player.transform.position;
            transform.position = p + Vector3.up * 60f;
            transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            List<IntPtr> gone = null;
            foreach (var kv in _arrows)
            {
                var (target, arrow) = kv.Value;
                if (target == null || arrow == null) { (gone ??= new()).Add(kv.Key); continue; }
                Vector3 d = target.position - p;
                d.y = 0f;
                arrow.transform.position = p + Vector3.ClampMagnitude(d, edge) + Vector3.up * (IconHeight + 0.1f);
                if (d.sqrMagnitude > 0.0001f) arrow.transform.rotation = Quaternion.LookRotation(d);
            }
            if (gone != null)
                foreach (var k in gone)
                {
                    if (_arrows[k].arrow != null) Destroy(_arrows[k].arrow);
                    _arrows.Remove(k);
                }
        }

        void OnDestroy()
        {
            foreach (var a in _arrows.Values) if (a.arrow != null) Destroy(a.arrow);
            _arrows.Clear();
        }
    }
}
