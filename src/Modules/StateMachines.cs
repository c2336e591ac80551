/*
 * Rebuilds a body prefab's entity state machines and keeps the components that refer to them in
 * step. ClearEntityStateMachines removes the root's machines and empties the reference arrays on
 * NetworkStateMachine, CharacterDeathBehavior, SetStateOnHurt and CharacterBody.
 * AddMainEntityStateMachine then adds the machine those components use for death and hurt states.
 * AddEntityStateMachine adds further Idle-based machines to the idle lists. Every added machine is
 * also appended to NetworkStateMachine's list.
 */
using RoR2.Skills;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System;
using EntityStates;
using System.Linq;

namespace LuffyMod.Modules
{
    internal static class StateMachines
    {
        /// <summary>
        /// GetComponents only looks at the root object, so machines on child objects are left in
        /// place.
        /// </summary>
        public static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            EntityStateMachine[] stateMachines = bodyPrefab.GetComponents<EntityStateMachine>();

            for(int i = stateMachines.Length - 1; i >= 0; i--)
            {
                GameObject.DestroyImmediate(stateMachines[i]);
            }

            // Emptied after the destroy loop so that no list still points at a destroyed
            // component. Each is left as an empty array, which the Append calls in the adders
            // below can extend.
            NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine) networkStateMachine.stateMachines = Array.Empty<EntityStateMachine>();

            CharacterDeathBehavior characterDeathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            // Only the idle lists are emptied here; deathStateMachine and targetStateMachine are
            // replaced when AddMainEntityStateMachine runs.
            if(characterDeathBehavior) characterDeathBehavior.idleStateMachine = Array.Empty<EntityStateMachine>();

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt) setStateOnHurt.idleStateMachine = Array.Empty<EntityStateMachine>();

            CharacterBody characterBody = bodyPrefab.GetComponent<CharacterBody>();
            if (characterBody) characterBody.vehicleIdleStateMachine = Array.Empty<EntityStateMachine>();
        }

        /// <summary>
        /// Unlike AddEntityStateMachine, this uses the given types as main and initial states. It
        /// replaces, rather than joins, the death machine and the hurt target, so a second call
        /// leaves the later machine in those roles.
        /// </summary>
        public static EntityStateMachine AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine mainSM = bodyPrefab.AddComponent<EntityStateMachine>();

            mainSM.customName = machineName;
            mainSM.mainStateType = new SerializableEntityStateType(mainStateType);
            mainSM.initialStateType = new SerializableEntityStateType(initialStateType);

            NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine)
            {
                // Append produces a new sequence, so the component receives a fresh array with
                // this machine at the end.
                networkStateMachine.stateMachines = networkStateMachine.stateMachines.Append(mainSM).ToArray();
            }

            CharacterDeathBehavior characterDeathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (characterDeathBehavior)
            {
                characterDeathBehavior.deathStateMachine = mainSM;
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.targetStateMachine = mainSM;
            }

            return mainSM;
        }
        /// <summary>
        /// Both states are Idle. The machine is appended to every idle list that is present, so the
        /// death, hurt and vehicle components hold it alongside the others.
        /// </summary>
        public static EntityStateMachine AddEntityStateMachine(GameObject prefab, string machineName)
        {
            EntityStateMachine sm = prefab.AddComponent<EntityStateMachine>();

            sm.customName = machineName;
            sm.mainStateType = new SerializableEntityStateType(typeof(Idle));
            sm.initialStateType = new SerializableEntityStateType(typeof(Idle));

            NetworkStateMachine networkStateMachine = prefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine)
            {
                networkStateMachine.stateMachines = networkStateMachine.stateMachines.Append(sm).ToArray();
            }

            CharacterDeathBehavior characterDeathBehavior = prefab.GetComponent<CharacterDeathBehavior>();
            if (characterDeathBehavior)
            {
                characterDeathBehavior.idleStateMachine = characterDeathBehavior.idleStateMachine.Append(sm).ToArray();
            }

            SetStateOnHurt setStateOnHurt = prefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.idleStateMachine = setStateOnHurt.idleStateMachine.Append(sm).ToArray();
            }

            CharacterBody characterBody = prefab.GetComponent<CharacterBody>();
            if (characterBody)
            {
                characterBody.vehicleIdleStateMachine = characterBody.vehicleIdleStateMachine.Append(sm).ToArray();
            }

            return sm;
        }
    }
}
