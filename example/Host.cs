// The example host: does the game's part and no more. It loads the module as the game would,
// starts one mission and builds one soldier per troop argument, then prints what the module did.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Raise_your_Torch;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// Arguments: &lt;field|siege|custom|other|noncombat&gt; &lt;hour&gt; &lt;troop&gt;...
        /// A troop is a (attacker) or d (defender), its formation group, then any of b (banner),
        /// h (hero), p (player-controlled) and m (a mount, not human).
        /// </summary>
        public static void Main(string[] args)
        {
            MBSubModuleBase module = LoadModule(Directory.GetCurrentDirectory());
            Settings settings = Settings.Instance;
            Console.WriteLine($"settings: Infantry {settings.Infantry}, Archer {settings.Archer}, Cavarlry {settings.Cavarlry}, HorseArcher {settings.HorseArcher}, etc {settings.etc}");

            Mission mission = MakeMission(args[0], float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture));
            module.OnMissionBehaviourInitialize(mission);
            Console.WriteLine("behaviours: " + string.Join(", ", mission.MissionBehaviours.Select(behaviour => behaviour.GetType().Name)));

            foreach (string troop in args.Skip(2))
            {
                Console.WriteLine(troop + " " + Describe(Build(mission, MakeAgent(troop))));
            }
        }

        /// <summary>
        /// Reads the module's SubModule.xml, loads the XMLs it lists, creates the SubModule class
        /// it names and calls OnSubModuleLoad.
        /// </summary>
        public static MBSubModuleBase LoadModule(string basePath)
        {
            BasePath.Name = basePath;
            string folder = Path.Combine(basePath, "Modules", "Raiseyourtorch");
            XmlDocument manifest = new XmlDocument();
            manifest.Load(Path.Combine(folder, "SubModule.xml"));
            foreach (XmlElement xml in manifest.SelectNodes("/Module/Xmls/XmlNode/XmlName"))
            {
                MBObjectManager.Instance.LoadXml(Path.Combine(folder, "ModuleData", xml.GetAttribute("path") + ".xml"));
            }

            XmlElement subModule = (XmlElement)manifest.SelectSingleNode("/Module/SubModules/SubModule");
            string assembly = Path.GetFileNameWithoutExtension(subModule["DLLName"].GetAttribute("value"));
            Type type = Type.GetType(subModule["SubModuleClassType"].GetAttribute("value") + ", " + assembly, true);
            MBSubModuleBase module = (MBSubModuleBase)Activator.CreateInstance(type);
            typeof(MBSubModuleBase).GetMethod("OnSubModuleLoad", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(module, null);
            return module;
        }

        public static Mission MakeMission(string kind, float hour)
        {
            Mission mission = new Mission
            {
                CombatType = kind == "noncombat" ? Mission.MissionCombatType.NoCombat : Mission.MissionCombatType.Combat,
                IsFieldBattle = kind == "field"
            };
            mission.Scene.TimeOfDay = hour;
            if (kind == "siege")
            {
                mission.AddMissionBehaviour(new SiegeMissionController());
            }
            else if (kind == "custom")
            {
                mission.AddMissionBehaviour(new CustomBattleAgentLogic());
            }

            Mission.Current = mission;
            return mission;
        }

        public static Agent MakeAgent(string troop)
        {
            string flags = troop.Substring(1).TrimStart("0123456789".ToCharArray());
            Agent agent = new Agent
            {
                IsHuman = !flags.Contains("m"),
                IsPlayerControlled = flags.Contains("p"),
                Team = new Team { IsAttacker = troop[0] == 'a' },
                Character = new BasicCharacterObject
                {
                    IsHero = flags.Contains("h"),
                    DefaultFormationGroup = int.Parse(troop.Substring(1, troop.Length - 1 - flags.Length))
                }
            };
            agent.Equipment[EquipmentIndex.Weapon0] = Weapon("sword", WeaponClass.OneHandedSword);
            if (flags.Contains("b"))
            {
                agent.Equipment[EquipmentIndex.Weapon1] = Weapon("banner", WeaponClass.Banner);
            }

            return agent;
        }

        public static MissionWeapon Weapon(string id, WeaponClass weaponClass)
        {
            ItemObject item = new ItemObject { StringId = id, PrimaryWeapon = new WeaponComponentData { WeaponClass = weaponClass } };
            return new MissionWeapon(item, null, null);
        }

        /// <summary>
        /// Calls OnAgentBuild of every behaviour the mission holds, as the game does for each
        /// soldier it spawns.
        /// </summary>
        public static Agent Build(Mission mission, Agent agent)
        {
            foreach (MissionBehaviour behaviour in mission.MissionBehaviours)
            {
                behaviour.OnAgentBuild(agent, null);
            }

            return agent;
        }

        /// <summary>
        /// Slot 4's item id, then the radius, intensity and colour of the light on slot 4's
        /// entity; "-" for each that is not there.
        /// </summary>
        public static string Describe(Agent agent)
        {
            MissionWeapon weapon = agent.Equipment[EquipmentIndex.Weapon4];
            Light light = agent.GetWeaponEntityFromEquipmentSlot(EquipmentIndex.Weapon4)?.Light;
            string item = weapon.IsEmpty ? "-" : weapon.Item.StringId;
            return item + " " + (light == null ? "-" : FormattableString.Invariant(
                $"radius {light.Radius} intensity {light.Intensity} colour {light.LightColor.x} {light.LightColor.y} {light.LightColor.z}"));
        }
    }
}
