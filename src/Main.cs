/*
 * At night in combat missions, hands a lit torch to every Nth ordinary AI soldier, with N read per
 * formation group from an XML config. Main loads the config into the shared Settings singleton
 * when the module loads, then adds a torch logic to each qualifying mission. Each torch logic
 * copies the five thresholds when it is created and keeps separate running counts for attackers
 * and defenders in each group. When a count reaches its threshold and the soldier has no banner in
 * the first five equipment slots, a torch goes into slot Weapon4 with a point light attached, and
 * the count starts again.
 */
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Engine; 
using TaleWorlds.ObjectSystem;



namespace Raise_your_Torch
{
    /// <summary>
    /// Used for field and custom battles; unlike the siege version, it picks the torch model by
    /// formation group.
    /// </summary>
    public class BattleTorchLogic : MissionLogic
    {
        /// <summary>
        /// Runs as each agent spawns; horses, heroes and the player are skipped, so only ordinary
        /// troops advance the counters.
        /// </summary>
        public override void OnAgentBuild(Agent agent, Banner banner)
        {
            base.OnAgentBuild(agent, banner);
            if (agent.IsHuman)
            {
                bool isHero = agent.Character.IsHero;
                bool player = agent.IsPlayerControlled;

                if (!isHero && !player)
                {
                    Troops(agent, banner);
                }
            }
        }

        /// <summary>
        /// Thresholds per group in the order infantry, archer, Cavarlry, horse archer, etc; index i
        /// matches the clamped formation value in Troops. They are read once when the logic is
        /// created, so only logics built after a settings change see it. A value of 0 or below
        /// turns torches off for that group.
        /// </summary>
        private short[] set = new short[]{Settings.Instance.Infantry
                                        , Settings.Instance.Archer
                                        , Settings.Instance.Cavarlry
                                        , Settings.Instance.HorseArcher
                                        , Settings.Instance.etc};
        /// <summary>
        /// Running soldier counts per group, one array per side; they last only as long as this
        /// logic instance.
        /// </summary>
        private short[] atk = new short[5];
        private short[] def = new short[5];

        /// <summary>
        /// Example with set[0] = 3 on the attacking side: the first two infantry raise atk[0] to 1
        /// and 2 and get nothing; the third raises it to 3, gets a torch if it has no banner, and
        /// atk[0] returns to 0, so every third soldier carries one. With set[0] = 1, every soldier
        /// qualifies.
        /// </summary>
        public void Troops (Agent agent, Banner banner)
        {
            int formation = agent.Character.DefaultFormationGroup;
            bool attacker = agent.Team.IsAttacker;

            // All groups above 3 share the last array slot; negative values match no index and are
            // ignored.
            if (formation > 3)
            {
                formation = 4;
            }

            // Only the index equal to formation does any work, and each branch ends in break, so
            // the loop stops there.
            for (sbyte i = 0; i < 5; i++)
            {
                if (formation == i && set[i] > 0 && attacker)
                {
                    atk[i]++;

                    // Below the threshold the soldier is counted but gets no torch.
                    if (atk[i] < set[i])
                    {
                        break;
                    }
                    else
                    {
                        // Scans slots 0 to 4; a banner in any of them breaks out before the j == 4
                        // step runs, so the torch is withheld and the counter is not reset, which
                        // means the next soldier of the group is tried straight away.
                        for(sbyte j = 0; j < 5; j++)
                        {
                            bool empty = agent.Equipment[(EquipmentIndex)j].IsEmpty;

                            if (!empty)
                            {
                                if (agent.Equipment[(EquipmentIndex)j].Item.PrimaryWeapon.WeaponClass == WeaponClass.Banner)
                                {
                                    break;
                                }
                            }

                            // Reached only after slot 4 itself passed the banner check, so a
                            // banner in slot 4 also blocks the torch.
                            if (j == 4)
                            {
                                gettorch(agent, banner, formation);

                                // Resetting only here, and not on the banner path, keeps torches
                                // spaced set[i] soldiers apart.
                                atk[i] = 0;
                            }
                        }
                    }

                    break;
                }
                
                else if (formation == i && set[i] > 0 && !attacker)
                {
                    // Defenders follow the same steps with their own counter, so the two sides are
                    // spaced independently.
                    def[i]++;
                    
                    if (def[i] < set[i])
                    {
                        break;
                    }
                    else
                    {
                        for(sbyte j = 0; j < 5; j++)
                        {
                            bool empty = agent.Equipment[(EquipmentIndex)j].IsEmpty;

                            if (!empty)
                            {
                                if (agent.Equipment[(EquipmentIndex)j].Item.PrimaryWeapon.WeaponClass == WeaponClass.Banner)
                                {
                                    break;
                                }
                            }

                            if(j == 4)
                            {
                                gettorch(agent, banner, formation);

                                def[i] = 0;
                            }                            
                        }
                    }
                    break;
                }
            }     
        }

        /// <summary>
        /// Replaces whatever is in slot Weapon4 with a torch item looked up by string id and
        /// carrying the agent's banner, then attaches a light to the weapon entity that was
        /// spawned.
        /// </summary>
        public void gettorch(Agent agent, Banner banner, int formation)
        {
            // Groups 2 and 3, which use the Cavarlry and horse archer thresholds, get mod_torch_2;
            // every other group gets mod_torch_1.
            if (formation == 2 || formation == 3)
                {
                    MissionWeapon torch = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("mod_torch_2"), null, banner);
                    agent.EquipWeaponWithNewEntity(EquipmentIndex.Weapon4, ref torch);                
                }
                else
                {
                    MissionWeapon torch = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("mod_torch_1"), null, banner);
                    agent.EquipWeaponWithNewEntity(EquipmentIndex.Weapon4, ref torch);                
                }


                // Point light with radius 5 and intensity 30, tinted warm orange by the RGB values
                // below.
                Light light = Light.CreatePointLight(5f);        
                light.Intensity = 30;
                light.LightColor = new Vec3(1f, 0.580f, 0.216f, -1f);
                // The weapon entity exists only after EquipWeaponWithNewEntity has run, so this
                // step must come after the equip call.
                agent.GetWeaponEntityFromEquipmentSlot(EquipmentIndex.Weapon4).AddLight(light);
        }
    }

    /// <summary>
    /// Used for siege battles. It counts soldiers the same way as BattleTorchLogic but always hands out the
    /// single torch model.
    /// </summary>
    public class SiegeTorchLogic : MissionLogic
    {
        public override void OnAgentBuild(Agent agent, Banner banner)
        {
            base.OnAgentBuild(agent, banner);
            if (agent.IsHuman)
            {
                bool isHero = agent.Character.IsHero;
                bool player = agent.IsPlayerControlled;

                if (!isHero && !player)
                {
                    Troops(agent, banner);
                }
            }
        }

        /// <summary>
        /// Same threshold and counter layout as BattleTorchLogic; each instance counts on its own.
        /// </summary>
        private short[] set = new short[]{Settings.Instance.Infantry
                                        , Settings.Instance.Archer
                                        , Settings.Instance.Cavarlry
                                        , Settings.Instance.HorseArcher
                                        , Settings.Instance.etc};
        private short[] atk = new short[5];
        private short[] def = new short[5];

        public void Troops (Agent agent, Banner banner)
        {
            int formation = agent.Character.DefaultFormationGroup;
            bool attacker = agent.Team.IsAttacker;

            if (formation > 3)
            {
                formation = 4;
            }

            for (sbyte i = 0; i < 5; i++)
            {
                if (formation == i && set[i] > 0 && attacker)
                {
                    atk[i]++;

                    if (atk[i] < set[i])
                    {
                        break;
                    }
                    else
                    {                       
                        for(sbyte j = 0; j < 5; j++)
                        {
                            bool empty = agent.Equipment[(EquipmentIndex)j].IsEmpty;

                            if (!empty)
                            {
                                if (agent.Equipment[(EquipmentIndex)j].Item.PrimaryWeapon.WeaponClass == WeaponClass.Banner)
                                {
                                    break;
                                }
                            }

                            if(j == 4)
                            {
                                gettorch(agent, banner);

                                atk[i] = 0;
                            }                            
                        }
                    }

                    break;
                }
                
                else if (formation == i && set[i] > 0 && !attacker)
                {
                    def[i]++;
                    
                    if (def[i] < set[i])
                    {
                        break;
                    }
                    else
                    {                        
                        for(sbyte j = 0; j < 5; j++)
                        {
                            bool empty = agent.Equipment[(EquipmentIndex)j].IsEmpty;

                            if (!empty)
                            {
                                if (agent.Equipment[(EquipmentIndex)j].Item.PrimaryWeapon.WeaponClass == WeaponClass.Banner)
                                {
                                    break;
                                }
                            }

                            if(j == 4)
                            {
                                gettorch(agent, banner);

                                def[i] = 0;
                            }                            
                        }
                    }
                    break;
                }
            }     
        }

        /// <summary>
        /// Same equip-then-light order as BattleTorchLogic.gettorch, and no formation argument is
        /// needed.
        /// </summary>
        public void gettorch(Agent agent, Banner banner)
        {
            MissionWeapon torch = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("mod_torch_1"), null, banner);
            agent.EquipWeaponWithNewEntity(EquipmentIndex.Weapon4, ref torch);                

            Light light = Light.CreatePointLight(5f);        
            light.Intensity = 30;
            light.LightColor = new Vec3(1f, 0.580f, 0.216f, -1f);
            agent.GetWeaponEntityFromEquipmentSlot(EquipmentIndex.Weapon4).AddLight(light);           
        }
    }

    /// <summary>
    /// Module entry point: loads the settings once, then decides for each mission whether to add a
    /// torch logic.
    /// </summary>
    public class Main : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
            
            base.OnSubModuleLoad();
            // The path is built under the game's base folder; a missing or malformed file makes
            // the loader throw here.
            Settings.Instance = SettingsLoader.LoadSettings(Path.Combine(BasePath.Name, "Modules", "Raiseyourtorch", "ModuleData", "config.xml"));
        }

        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            base.OnMissionBehaviourInitialize(mission);
            // Only missions of the combat type qualify.
            bool war = Mission.Current.CombatType == Mission.MissionCombatType.Combat;
            // Night runs from hour 20 up to, but not including, hour 4, wrapping past midnight;
            // for example 23.5 and 2 qualify, while 4 and 19.9 do not.
            bool night = Mission.Current.Scene.TimeOfDay >= 20f || Mission.Current.Scene.TimeOfDay < 4f;

            if (war && night)
            {
                // Field battles are checked first; otherwise the logics already on the mission
                // decide: a siege controller gets the siege version, a custom battle logic gets
                // the field version, and any other mission gets none.
                if (Mission.Current.IsFieldBattle)
                {
                    mission.AddMissionBehaviour(new BattleTorchLogic());
                }
                else if(Mission.Current.MissionLogics.OfType<SiegeMissionController>().Any())
                {
                   mission.AddMissionBehaviour(new SiegeTorchLogic());
                }
                else if(Mission.Current.MissionLogics.OfType<CustomBattleAgentLogic>().Any())
                {
                    mission.AddMissionBehaviour(new BattleTorchLogic());
                }         
            }
        }
    }

    /// <summary>
    /// Reads a Settings object from an XML file.
    /// </summary>
    public static class SettingsLoader
    {
        public static Settings LoadSettings(string filepath)
        {
            Settings settings;

            using (XmlReader xmlReader = XmlReader.Create(filepath))
            {
                xmlReader.MoveToContent();
                XmlRootAttribute xRoot = new XmlRootAttribute();
                // The root element name is taken from the file itself, so the config's outer
                // element may have any name; child elements map to Settings properties by name.
                xRoot.ElementName = xmlReader.Name;
                XmlSerializer serializer = new XmlSerializer(typeof(Settings), xRoot);
                settings = (Settings)serializer.Deserialize(xmlReader);
            }

            return settings;
        }
    }

    /// <summary>
    /// Global configuration shared by both torch logics through Instance.
    /// </summary>
    public class Settings
    {
        private static Settings _instance;

        public static Settings Instance
        {
            get
            {
                // Lazily creates a default so reads before loading never return null; the defaults
                // are all zero, which turns torches off.
                if (_instance is null)
                      _instance = new Settings();
                return _instance;
            }
            // Assigning null also falls back to a fresh default instance.
            set { _instance = value ?? new Settings(); }
        }

        /// <summary>
        /// Each value is the N in "every Nth soldier" for one group, in the same order as the
        /// threshold arrays in the torch logics.
        /// </summary>
        public short Infantry { get; set; }
        public short Archer { get; set; }
        public short Cavarlry { get; set; }
        public short HorseArcher { get; set; }
        public short etc { get; set; }
    }
}
