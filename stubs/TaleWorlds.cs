// Stand-in for the game's TaleWorlds assemblies, which no registry serves and which cannot run
// here. It holds only the types and members that src/Main.cs and the example host call, with
// plain state in place of the engine. The module is built against the game's own assemblies to
// go into the game.
using System;
using System.Collections.Generic;
using System.Xml;

namespace TaleWorlds.Library
{
    public static class BasePath
    {
        /// <summary>
        /// The folder that holds Modules/, set by the host.
        /// </summary>
        public static string Name { get; set; }
    }

    public struct Vec3
    {
        public float x, y, z, w;

        public Vec3(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }
}

namespace TaleWorlds.Engine
{
    using TaleWorlds.Library;

    public class Light
    {
        public float Radius { get; private set; }
        public float Intensity { get; set; }
        public Vec3 LightColor { get; set; }

        public static Light CreatePointLight(float radius)
        {
            return new Light { Radius = radius };
        }
    }

    public class GameEntity
    {
        public Light Light { get; private set; }

        public void AddLight(Light light)
        {
            Light = light;
        }
    }

    public class Scene
    {
        public float TimeOfDay { get; set; }
    }
}

namespace TaleWorlds.Core
{
    public enum WeaponClass
    {
        OneHandedSword,
        Banner
    }

    public enum EquipmentIndex
    {
        Weapon0,
        Weapon1,
        Weapon2,
        Weapon3,
        Weapon4,
        NumAllWeaponSlots
    }

    public class WeaponComponentData
    {
        public WeaponClass WeaponClass { get; set; }
    }

    public class ItemObject
    {
        public string StringId { get; set; }
        public WeaponComponentData PrimaryWeapon { get; set; }
    }

    public class ItemModifier
    {
    }

    public class Banner
    {
    }

    public class BasicCharacterObject
    {
        public bool IsHero { get; set; }
        public int DefaultFormationGroup { get; set; }
    }
}

namespace TaleWorlds.ObjectSystem
{
    using TaleWorlds.Core;

    public class MBObjectManager
    {
        public static MBObjectManager Instance { get; } = new MBObjectManager();

        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        /// <summary>
        /// Loads every Item of an items XML under its id, with the weapon class of its Weapon.
        /// </summary>
        public void LoadXml(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            foreach (XmlElement item in document.SelectNodes("/Items/Item"))
            {
                XmlElement weapon = (XmlElement)item.SelectSingleNode("ItemComponent/Weapon");
                objects[item.GetAttribute("id")] = new ItemObject
                {
                    StringId = item.GetAttribute("id"),
                    PrimaryWeapon = new WeaponComponentData
                    {
                        WeaponClass = (WeaponClass)Enum.Parse(typeof(WeaponClass), weapon.GetAttribute("weapon_class"))
                    }
                };
            }
        }

        public T GetObject<T>(string id) where T : class
        {
            object found;
            return objects.TryGetValue(id, out found) ? found as T : null;
        }
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;
    using TaleWorlds.Engine;

    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad()
        {
        }

        public virtual void OnMissionBehaviourInitialize(Mission mission)
        {
        }
    }

    public class Team
    {
        public bool IsAttacker { get; set; }
    }

    public struct MissionWeapon
    {
        public ItemObject Item { get; }
        public bool IsEmpty => Item == null;

        /// <summary>
        /// Only the item is kept here, and the modifier and banner arguments are dropped; the
        /// game's MissionWeapon also keeps the item modifier.
        /// </summary>
        public MissionWeapon(ItemObject item, ItemModifier modifier, Banner banner)
        {
            Item = item;
        }
    }

    public class MissionEquipment
    {
        private readonly MissionWeapon[] weapons = new MissionWeapon[(int)EquipmentIndex.NumAllWeaponSlots];

        public MissionWeapon this[EquipmentIndex index]
        {
            get { return weapons[(int)index]; }
            set { weapons[(int)index] = value; }
        }
    }

    public class Agent
    {
        private readonly GameEntity[] entities = new GameEntity[(int)EquipmentIndex.NumAllWeaponSlots];

        public bool IsHuman { get; set; }
        public bool IsPlayerControlled { get; set; }
        public BasicCharacterObject Character { get; set; }
        public Team Team { get; set; }
        public MissionEquipment Equipment { get; } = new MissionEquipment();

        /// <summary>
        /// Here the slot just gets a bare GameEntity with no light or visuals; the game builds the
        /// weapon's entity in the scene from its item.
        /// </summary>
        public void EquipWeaponWithNewEntity(EquipmentIndex slotIndex, ref MissionWeapon weapon)
        {
            Equipment[slotIndex] = weapon;
            entities[(int)slotIndex] = new GameEntity();
        }

        public GameEntity GetWeaponEntityFromEquipmentSlot(EquipmentIndex slotIndex)
        {
            return entities[(int)slotIndex];
        }
    }

    public class MissionBehaviour
    {
        public virtual void OnAgentBuild(Agent agent, Banner banner)
        {
        }
    }

    public class MissionLogic : MissionBehaviour
    {
    }

    public class SiegeMissionController : MissionLogic
    {
    }

    public class CustomBattleAgentLogic : MissionLogic
    {
    }

    public class Mission
    {
        public enum MissionCombatType
        {
            Combat,
            NoCombat
        }

        public static Mission Current { get; set; }

        public MissionCombatType CombatType { get; set; }
        public Scene Scene { get; } = new Scene();
        public bool IsFieldBattle { get; set; }
        public List<MissionBehaviour> MissionBehaviours { get; } = new List<MissionBehaviour>();
        public List<MissionLogic> MissionLogics { get; } = new List<MissionLogic>();

        public void AddMissionBehaviour(MissionBehaviour behaviour)
        {
            MissionBehaviours.Add(behaviour);
            if (behaviour is MissionLogic logic)
            {
                MissionLogics.Add(logic);
            }
        }
    }
}
