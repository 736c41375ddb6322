// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent) and UnityEngine.EventSystems
// (UIBehaviour, EventSystem, input module): runtime listeners only; clicks come from StandInUi.Click.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    /// <summary>Il2Cpp-style delegate wrapper: plain System.Action converts to it implicitly.</summary>
    public sealed class UnityAction
    {
        internal readonly Action Fn;

        public UnityAction(Action fn)
        {
            Fn = fn ?? throw new ArgumentNullException(nameof(fn));
        }

        public static implicit operator UnityAction(Action fn)
        {
            return fn == null ? null : new UnityAction(fn);
        }

        public void Invoke()
        {
            Fn();
        }
    }

    public abstract class UnityEventBase
    {
        // Runtime listeners; persistent (serialized) listeners don't exist in the stand-in.
        internal readonly List<Delegate> Calls = new();

        /// <summary>
        /// Stand-in hook for Instantiate: a copied event keeps only persistent listeners, and there
        /// are none here, so the copy is a fresh empty event of the same type.
        /// </summary>
        public virtual UnityEventBase CloneForInstantiate()
        {
            return (UnityEventBase)Activator.CreateInstance(GetType());
        }

        protected void InvokeAll(Action<Delegate> call)
        {
            // A copy, so a listener may add or remove listeners while the event runs.
            foreach (var d in Calls.ToArray())
            {
                call(d);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            Calls.Add(call.Fn);
        }


        public void Invoke()
        {
            InvokeAll(d => ((Action)d)());
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;

        /// <summary>The active EventSystem (the last one set, else the first live one found).</summary>
        public static EventSystem current
        {
            get
            {
                if (_current == null || !_current.isActiveAndEnabled)
                {
                    _current = FindObjectOfType<EventSystem>();
                }

                return _current;
            }
            set => _current = value;
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public class StandaloneInputModule : BaseInputModule
    {
    }
}
