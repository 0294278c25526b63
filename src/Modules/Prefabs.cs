using EntityStates;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace DotaHero.Modules
{
    /// <summary>
    /// Sets up the entity state machines of a cloned body.
    /// </summary>
    internal static class Prefabs
    {
        /// <summary>
        /// Removes every machine, and the references the network and stun components hold to them.
        /// </summary>
        internal static void ClearEntityStateMachines(GameObject prefab)
        {
            foreach (var machine in prefab.GetComponents<EntityStateMachine>())
                UnityEngine.Object.DestroyImmediate(machine);
            var networkStateMachine = prefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine) networkStateMachine.stateMachines = Array.Empty<EntityStateMachine>();
            var setStateOnHurt = prefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.targetStateMachine = null;
                setStateOnHurt.idleStateMachine = Array.Empty<EntityStateMachine>();
            }
        }

        /// <summary>
        /// The main machine is the one the body's death and stuns act on.
        /// </summary>
        internal static EntityStateMachine AddMainEntityStateMachine(GameObject prefab, string machineName, Type mainStateType, Type initialStateType)
        {
            var machine = AddEntityStateMachine(prefab, machineName, mainStateType, initialStateType, true, false);
            var setStateOnHurt = prefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt) setStateOnHurt.targetStateMachine = machine;
            return machine;
        }

        /// <summary>
        /// A machine with no states given idles. A networked one is synced by the body's
        /// NetworkStateMachine; an idled one is set to idle when the body is stunned.
        /// </summary>
        internal static EntityStateMachine AddEntityStateMachine(GameObject prefab, string machineName, Type mainStateType = null, Type initialStateType = null, bool networked = true, bool idleOnStun = true)
        {
            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            machine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(Idle));
            machine.initialStateType = new SerializableEntityStateType(initialStateType ?? mainStateType ?? typeof(Idle));
            var networkStateMachine = prefab.GetComponent<NetworkStateMachine>();
            if (networked && networkStateMachine)
                networkStateMachine.stateMachines = networkStateMachine.stateMachines.Append(machine).ToArray();
            var setStateOnHurt = prefab.GetComponent<SetStateOnHurt>();
            if (idleOnStun && setStateOnHurt)
                setStateOnHurt.idleStateMachine = setStateOnHurt.idleStateMachine.Append(machine).ToArray();
            return machine;
        }
    }
}
