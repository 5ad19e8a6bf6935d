/*
 * Drives the module through the example Host exactly as the game would: load it, start one
 * mission, build agents, then read back slot 4. Run turns each agent's description into one
 * character, so a whole battle's torch pattern can be checked as a short string.
 * Settings.Instance, Mission.Current and the object manager are static and shared, so each test
 * sets up its own settings and mission before asserting.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Raise_your_Torch;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

// Settings.Instance, Mission.Current and the object manager are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class TorchTests
    {
        /// <summary>
        /// Four levels up from the test output folder, which must hold Modules/Raiseyourtorch for
        /// Host.LoadModule.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>
        /// Loads the module as the game does and, where a count is given, puts it in every
        /// setting; starts a night mission of that kind and builds the agents in it. Gives one
        /// character an agent: "1" or "2" for mod_torch_1 or mod_torch_2 with its light in slot
        /// 4, "-" for no light there, "?" for anything else.
        /// </summary>
        private static string Run(string kind, short? count, params Agent[] agents)
        {
            MBSubModuleBase module = Host.LoadModule(Root);
            // This runs after LoadModule, because loading the module sets Settings.Instance from
            // the shipped config and would otherwise overwrite the override.
            if (count.HasValue)
            {
                short n = count.Value;
                Settings.Instance = new Settings { Infantry = n, Archer = n, Cavarlry = n, HorseArcher = n, etc = n };
            }

            // Hour 22 falls at night: the theory below expects torch logic at 22.
            Mission mission = Host.MakeMission(kind, 22);
            module.OnMissionBehaviourInitialize(mission);
            // A text ending in " -" means slot 4 has no light. An exact match on item id, radius,
            // intensity and colour names the torch. Anything else, such as a light on the wrong
            // item, gives "?".
            return string.Concat(agents.Select(agent => Host.Describe(Host.Build(mission, agent)) switch
            {
                string text when text.EndsWith(" -") => "-",
                "mod_torch_1 radius 5 intensity 30 colour 1 0.58 0.216" => "1",
                "mod_torch_2 radius 5 intensity 30 colour 1 0.58 0.216" => "2",
                _ => "?"
            }));
        }

        private static Agent[] Troops(string troops)
        {
            return troops.Split(' ').Select(Host.MakeAgent).ToArray();
        }

        [Fact]
        public void ModuleLoadReadsTheShippedConfig()
        {
            // Cleared first, so the values checked here can only come from OnSubModuleLoad reading
            // the shipped config.
            Settings.Instance = null;
            Assert.IsType<Main>(Host.LoadModule(Root));
            Settings settings = Settings.Instance;
            Assert.Equal(new short[] { 2, 4, 2, 4, 3 }, new[] { settings.Infantry, settings.Archer, settings.Cavarlry, settings.HorseArcher, settings.etc });
        }

        [Theory]
        [InlineData("field", 20f, false, "BattleTorchLogic")]
        [InlineData("field", 4f, false, "")]
        [InlineData("field", 22f, true, "SiegeMissionController BattleTorchLogic")]
        [InlineData("siege", 2f, false, "SiegeMissionController SiegeTorchLogic")]
        [InlineData("custom", 23f, false, "CustomBattleAgentLogic BattleTorchLogic")]
        [InlineData("other", 22f, false, "")]
        [InlineData("noncombat", 22f, false, "")]
        public void MissionSetUpAddsTorchLogicToNightBattlesOnly(string kind, float hour, bool siegeController, string expected)
        {
            MBSubModuleBase module = Host.LoadModule(Root);
            Mission mission = Host.MakeMission(kind, hour);
            if (siegeController)
            {
                mission.AddMissionBehaviour(new SiegeMissionController());
            }

            module.OnMissionBehaviourInitialize(mission);
            // Hours 20, 22, 23 and 2 get torch logic and hour 4 does not. An added
            // SiegeMissionController does not turn a field battle into SiegeTorchLogic.
            Assert.Equal(expected, string.Join(" ", mission.MissionBehaviours.Select(behaviour => behaviour.GetType().Name)));
        }

        [Fact]
        public void FieldBattleGivesEveryNthSoldierATorch()
        {
            // The shipped count for infantry and cavalry is 2, and each counter runs separately.
            // The attacker a0s count 1 to 4 and get a torch on counts 2 and 4. The banner carrier
            // a0b and the hero a2h are passed over. The two defender d2s give "-2".
            Assert.Equal("-1--2-1-", Run("field", null, Troops("a0 a0 a0 d2 d2 a0b a0 a2h")));
        }

        [Fact]
        public void SiegeGivesCavalryTheFirstTorch()
        {
            // In a siege the second cavalry soldier gets mod_torch_1, while in a field battle
            // cavalry gets mod_torch_2.
            Assert.Equal("-1", Run("siege", null, Troops("a2 a2")));
        }

        /// <summary>
        /// With count 2, the a0 a1 a0 a4 a9 a7 a5 row gives "--1-1-1". The lone archer a1 never
        /// reaches 2, while groups 4, 9, 7 and 5 share one counter. Heroes, player-controlled
        /// troops and mounts are not counted, and counts of 0 or below give no torch.
        /// </summary>
        [Theory]
        [InlineData(3, "a0 d0 a0 d0 a0 d0 a0 d0 a0 d0 a0 d0", "----11----11")]
        [InlineData(2, "a0 d0 a1 d1 a0 d0 a1 d1", "----1111")]
        [InlineData(2, "a0 a1 a0 a4 a9 a7 a5", "--1-1-1")]
        [InlineData(2, "a0 a0h a0p a0m a0", "----1")]
        [InlineData(0, "a0 d0", "--")]
        [InlineData(-1, "a0 d0", "--")]
        public void EachSideAndTroopTypeIsCountedApart(short count, string troops, string expected)
        {
            foreach (string kind in new[] { "field", "siege" })
            {
                Assert.Equal(expected, Run(kind, count, Troops(troops)));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        public void BannerCarrierIsPassedOverWithoutResettingTheCount(int slot)
        {
            foreach (string troop in new[] { "a0", "d0" })
            {
                foreach (string kind in new[] { "field", "siege" })
                {
                    Agent[] agents = Troops($"{troop} {troop} {troop}");
                    // Slot 0 held the sword, so the banner replaces it there. The third soldier
                    // then gets the torch as the second one counted.
                    agents[1].Equipment[(EquipmentIndex)slot] = Host.Weapon("banner", WeaponClass.Banner);
                    Assert.Equal("--1", Run(kind, 2, agents));
                }
            }
        }

        [Theory]
        [InlineData("a0", "1")]
        [InlineData("a2", "2")]
        [InlineData("a3", "2")]
        public void FieldTorchReplacesSlotFour(string troop, string expected)
        {
            Agent agent = Host.MakeAgent(troop);
            // With a count of 1 the first soldier is chosen, and the torch replaces the axe. Group
            // 0 gets mod_torch_1, and groups 2 and 3 get mod_torch_2.
            agent.Equipment[EquipmentIndex.Weapon4] = Host.Weapon("axe", WeaponClass.OneHandedSword);
            Assert.Equal(expected, Run("field", 1, agent));
        }

        [Fact]
        public void SettingsLoadUnderAnyRootAndFallBackToZero()
        {
            string path = Path.GetTempFileName();
            // The root element's name is ignored, and Archer, Cavarlry and HorseArcher are absent,
            // so they load as 0.
            File.WriteAllText(path, "<Anything><Infantry>7</Infantry><etc>-2</etc></Anything>");
            Settings loaded = SettingsLoader.LoadSettings(path);
            File.Delete(path);
            Assert.Equal(new short[] { 7, 0, 0, 0, -2 }, new[] { loaded.Infantry, loaded.Archer, loaded.Cavarlry, loaded.HorseArcher, loaded.etc });

            // Reading Instance after clearing it gives all-zero settings, not the shipped config.
            Settings.Instance = null;
            Settings settings = Settings.Instance;
            Assert.Equal(new short[5], new[] { settings.Infantry, settings.Archer, settings.Cavarlry, settings.HorseArcher, settings.etc });
        }
    }
}
