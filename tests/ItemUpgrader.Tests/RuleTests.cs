/*
 * Unit tests fix the rules behind the upgrader: roll chance and win checks, spin easing, percent
 * text, grid windowing, item values, stake value, CSV export, reward claiming and the chance wheel
 * mesh. The maths rules are tested by calling static RollMath and GridWindow methods directly.
 * Catalogue tests open a Game scope and often change ObjectDB recipes or item data first. They
 * then call the Catalog helper, which writes the values file if one is given, builds the catalogue
 * and returns it. The claim and wheel tests drive the plugin through simulated keys, clicks and
 * Engine.Step, then read text, saved data and mesh colours back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using Quavidex.ItemUpgrader;
using UnityEngine;
using Xunit;

namespace ItemUpgrader.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Chance_IsCappedAndZeroForInvalidInput()
        {
            // 50/100 × 0.9 gives 0.45, which is under the 0.95 cap, while 500/100 × 0.9 = 4.5 is
            // cut down to 0.95.
            Assert.Equal(0.45, RollMath.Chance(50, 100, 0.9, 0.95), 12);
            Assert.Equal(0.95, RollMath.Chance(500, 100, 0.9, 0.95));
            Assert.Equal(1.0, RollMath.Chance(500, 100, 2, 3));
            Assert.Equal(0.5, RollMath.Chance(50, 100, 2, 3));
            // Zero, a negative value, NaN or infinity in any one argument makes the chance 0, so
            // no NaN or division by zero reaches the roll.
            foreach (double bad in new[] { 0, -1, double.NaN, double.PositiveInfinity })
            {
                Assert.Equal(0.0, RollMath.Chance(bad, 100, 0.9, 0.95));
                Assert.Equal(0.0, RollMath.Chance(50, bad, 0.9, 0.95));
                Assert.Equal(0.0, RollMath.Chance(50, 100, bad, 0.95));
                Assert.Equal(0.0, RollMath.Chance(50, 100, 0.9, bad));
            }
        }

        /// <summary>
        /// A roll wins only when it lies in [0, 1) and is strictly below the chance.
        /// </summary>
        [Fact]
        public void Wins_OnlyBelowTheChanceAndInsideZeroToOne()
        {
            Assert.True(RollMath.Wins(0, 0.5));
            Assert.False(RollMath.Wins(0, 0));
            // A roll equal to the chance loses, so a chance of 0 never wins.
            Assert.False(RollMath.Wins(0.5, 0.5));
            // A negative roll loses even against a chance of 1, and a roll of 1 loses even against
            // a chance of 2.
            Assert.False(RollMath.Wins(-0.1, 1));
            Assert.False(RollMath.Wins(1, 2));
        }

        [Fact]
        public void SmoothSpin_RunsFromZeroToOneAndNeverGoesBack()
        {
            // The easing is clamped: inputs below 0 give 0 and inputs above 1 give 1.
            Assert.Equal(0.0, RollMath.SmoothSpin(-1));
            Assert.Equal(0.0, RollMath.SmoothSpin(0));
            Assert.Equal(1.0, RollMath.SmoothSpin(1), 12);
            Assert.Equal(1.0, RollMath.SmoothSpin(2), 12);
            // A thousand equal steps across [0, 1] check that the curve never decreases, so an
            // animated spin never steps backwards.
            for (int i = 1; i <= 1000; i++) Assert.True(RollMath.SmoothSpin(i / 1000.0) >= RollMath.SmoothSpin((i - 1) / 1000.0));
        }

        /// <summary>
        /// Ordinary values keep two decimals, tiny ones keep two significant digits (0.000012
        /// becomes 0.0012%, not 0.00%), and zero prints without decimals.
        /// </summary>
        [Fact]
        public void Percent_KeepsTheDigitsOfTinyChances()
        {
            Assert.Equal("33.33%", RollMath.Percent(1 / 3.0));
            Assert.Equal("0.01%", RollMath.Percent(0.0001));
            Assert.Equal("0.0012%", RollMath.Percent(0.000012));
            Assert.Equal("0%", RollMath.Percent(0));
        }

        [Fact]
        public void GridWindow_PoolsVisibleRowsAndStopsAtTheLastRow()
        {
            // With four per row, 28 is a pool of seven rows.
            Assert.Equal(28, GridWindow.PoolSize(300, 60, 4));
            Assert.Equal(0, GridWindow.FirstIndex(0, 96, 4, 30));
            // An offset of 300 gives index 8, the start of the third row of four.
            Assert.Equal(8, GridWindow.FirstIndex(300, 96, 4, 30));
            // With 30 items in rows of four (rows 0 to 7), the first index stops at 28, the start
            // of the last row, however far the scroll goes; with no items it stays 0.
            Assert.Equal(28, GridWindow.FirstIndex(10000, 96, 4, 30));
            Assert.Equal(0, GridWindow.FirstIndex(10000, 96, 4, 0));
            Assert.Equal(204, GridWindow.ContentHeight(10, 4, 60, 4));
            // An empty grid still reports a height of 16.
            Assert.Equal(16, GridWindow.ContentHeight(0, 4, 60, 4));
        }

        /// <summary>
        /// A null values string leaves any existing values file in place, so tests that rebuild
        /// with defaults delete the file first.
        /// </summary>
        private static ValueCatalog Catalog(Game game, string values = null, double markup = 1.15)
        {
            string folder = Path.GetDirectoryName(game.Values);
            Directory.CreateDirectory(folder);
            if (values != null) File.WriteAllText(game.Values, values);
            var catalog = new ValueCatalog(folder, markup, new ManualLogSource("test"));
            catalog.Build();
            return catalog;
        }

        private static Recipe RecipeOf(string id)
        {
            // Single throws unless exactly one recipe makes the named prefab.
            return ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject.name == id);
        }

        [Fact]
        public void Values_ComeFromTheFileThenTheTableThenRecipes()
        {
            using (var game = new Game(false))
            {
                // A file value wins over everything else (Bronze 200, TrophyGhost 99), then the
                // built-in value (Wood 1), then the recipe.
                ValueCatalog catalog = Catalog(game, "{\"Bronze\": 200, \"TrophyGhost\": 99}");
                Assert.Equal(200, catalog.Find("Bronze").Value);
                // BronzeNails: the Bronze input of 200 × 1.15 markup plus 25, spread over a yield
                // of 10, gives 25.5.
                Assert.Equal((200 * 1.15 + 25) / 10, catalog.Find("BronzeNails").Value, 4);
                Assert.Equal(99, catalog.Find("TrophyGhost").Value);
                Assert.Equal(1, catalog.Find("Wood").Value);
                // An item with none of the three sources is absent rather than valued at zero.
                Assert.Null(catalog.Find("SwordCheat"));
            }
        }

        [Fact]
        public void Values_ABrokenFileStopsTheBuild()
        {
            using (var game = new Game(false))
            {
                // A negative value and a JSON null both fail with InvalidDataException, while an
                // array already fails inside Json.NET deserialisation.
                Assert.Throws<InvalidDataException>(() => Catalog(game, "{\"Wood\": -1}"));
                Assert.Throws<InvalidDataException>(() => Catalog(game, "null"));
                Assert.Throws<JsonSerializationException>(() => Catalog(game, "[1, 2]"));
            }
        }

        [Fact]
        public void Values_RecipesCountLabourStationYieldAndOneOfTheirIngredients()
        {
            using (var game = new Game(false))
            {
                ValueCatalog catalog = Catalog(game, null, 2);
                // With markup 2, the ingredients cost 8×1 + 2×6 = 20, doubled to 40, plus 5, all
                // over a yield of 20, which gives 2.25; ShieldWood gives 10×2 + 5 = 25.
                Assert.Equal((8 * 1 + 2 * 6) * 2 / 20.0 + 5 / 20.0, catalog.Find("ArrowWood").Value, 4);
                Assert.Equal(10 * 2 + 5, catalog.Find("ShieldWood").Value);
                // These two edits turn on the only-one-ingredient rule and the no-station case
                // before the rebuild.
                RecipeOf("ArrowWood").m_requireOnlyOneIngredient = true;
                RecipeOf("ShieldWood").m_craftingStation = null;
                File.Delete(game.Values);
                catalog = Catalog(game, null, 2);
                // Only the first requirement counts now: (8×2 + 5)/20 = 1.05.
                Assert.Equal((8 * 2 + 5) / 20.0, catalog.Find("ArrowWood").Value, 4);
                // Without a station the added term falls from 5 to 2, so 10×2 + 2 = 22.
                Assert.Equal(10 * 2 + 2, catalog.Find("ShieldWood").Value);
            }
        }

        [Fact]
        public void Values_ARecipeCycleEndsInTheEstimate()
        {
            using (var game = new Game(false))
            {
                var meat = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>();
                var ghost = ObjectDB.instance.GetItemPrefab("TrophyGhost").GetComponent<ItemDrop>();
                // CookedMeat and TrophyGhost now each need the other to be crafted.
                ObjectDB.instance.m_recipes.Add(new Recipe { m_item = meat, m_resources = new[] { new Piece.Requirement { m_resItem = ghost } } });
                ObjectDB.instance.m_recipes.Add(new Recipe { m_item = ghost, m_resources = new[] { new Piece.Requirement { m_resItem = meat } } });
                ValueCatalog catalog = Catalog(game);
                // TrophyGhost is priced from CookedMeat's estimate of 24 (24×1.15 + 2 = 29.6),
                // then CookedMeat from that value (29.6×1.15 + 2 = 36.04), so the loop ends at the
                // estimate.
                double ghostValue = 24 * 1.15 + 2;
                Assert.Equal(ghostValue, catalog.Find("TrophyGhost").Value, 4);
                Assert.Equal(ghostValue * 1.15 + 2, catalog.Find("CookedMeat").Value, 4);
            }
        }

        [Fact]
        public void Values_AreEstimatedByTypeAndTier()
        {
            using (var game = new Game(false))
            {
                // Removing the axe's recipe forces an estimate; tool tier 2 gives the trophy 560,
                // the axe comes to 225, and CookedMeat to 24.
                ObjectDB.instance.m_recipes.Remove(RecipeOf("AxeBronze"));
                ItemDrop.ItemData.SharedData axe = ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.m_shared;
                ObjectDB.instance.GetItemPrefab("TrophyGhost").GetComponent<ItemDrop>().m_itemData.m_shared.m_toolTier = 2;
                ValueCatalog catalog = Catalog(game);
                Assert.Equal(80 * 7, catalog.Find("TrophyGhost").Value);
                Assert.Equal(24, catalog.Find("CookedMeat").Value);
                Assert.Equal(75 * 3, catalog.Find("AxeBronze").Value);

                // Raising slash damage to 40 changes the axe estimate to 320 once the old values
                // file is gone.
                axe.m_damages.m_slash = 40;
                File.Delete(game.Values);
                Assert.Equal(40 * 8, Catalog(game).Find("AxeBronze").Value);
            }
        }

        [Fact]
        public void StakeValue_CountsUpgradeLevelsDurabilityAndCount()
        {
            using (var game = new Game(false))
            {
                ValueCatalog catalog = Catalog(game);
                ItemDrop.ItemData axe = game.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "AxeBronze");
                // The starting axe is worth 1184.3125 as it is.
                Assert.Equal(1184.3125, catalog.StakeValue(axe, 1), 4);
                axe.m_durability = 0;
                // At zero durability the base and upgrade term are cut to a quarter, and a count
                // of 2 doubles that: (1271.6 + 542×1.15) × 0.5 = 947.45.
                Assert.Equal((1271.6 + (2 + 4 * 135) * 1.15) * 0.25 * 2, catalog.StakeValue(axe, 2), 4);
                ItemDrop.ItemData trophy = game.World.Give("TrophyDeer", 1);
                trophy.m_quality = 3;
                // Quality 3 multiplies the trophy's 60 by 1.7, giving 102, and a count of 0 is
                // worth 0.
                Assert.Equal(60 * 1.7, catalog.StakeValue(trophy, 1), 4);
                Assert.Equal(0, catalog.StakeValue(trophy, 0));
            }
        }

        [Fact]
        public void Csv_QuotesTextFields()
        {
            using (var game = new Game(false))
            {
                // The localised name holds a semicolon and quotes, so the CSV line must quote its
                // text fields and double the inner quotes, while the value 1 stays bare.
                Localization.instance.AddWord("$wood", "Dry; \"old\" wood");
                Catalog(game);
                Assert.Contains("\"Wood\";\"Dry; \"\"old\"\" wood\";1;\"Material\";\"Assigned resource / configured value\"",
                    File.ReadAllLines(Path.Combine(Path.GetDirectoryName(game.Values), "Catalog.csv")));
            }
        }

        [Fact]
        public void Claim_InBatchesKeepsWhatDoesNotFitSaved()
        {
            using (var game = new Game())
            {
                // Twenty-three axes fill the inventory before a pending reward of 100 TrophyDeer
                // is stored, the player relogs and the panel is opened with F8.
                for (int i = 0; i < 23; i++) game.World.Give("AxeBronze", 1);
                game.Player.m_customData[Game.RewardKey] = "{\"Prefab\":\"TrophyDeer\",\"Transaction\":\"t\",\"Amount\":100,\"Quality\":1}";
                game.Relog();
                game.Key(KeyCode.F8);
                game.Click("TargetSlot", "Claim");
                // Only two stacks of 20 fit, so 40 are given and the saved receipt is rewritten to
                // 60.
                Assert.Equal(new[] { 20, 20 }, game.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "TrophyDeer").Select(i => i.m_stack));
                Assert.Equal("Получено: 40 шт. Осталось забрать: 60.", game.Text("Status"));
                Assert.Equal(60, JsonConvert.DeserializeObject<RewardReceipt>(game.Player.m_customData[Game.RewardKey]).Amount);
                Assert.Equal("ЗАБРАТЬ × 60", game.Text("TargetSlot", "Claim", "Label"));
                // Rolling stays blocked while 60 remain unclaimed.
                Assert.False(game.Plugin.CanRoll());

                game.Click("TargetSlot", "Claim");
                // With no room left, a second claim gives nothing and the remainder stays at 60.
                Assert.Equal("Нет места. Освободи ячейки и нажми «Забрать».", game.Text("Status"));
                Assert.Equal(60, game.Plugin.RewardRemaining);
            }
        }

        [Fact]
        public void Wheel_FillFollowsTheChanceAndTicksTakeTheResultColour()
        {
            using (new Game(false))
            {
                var rect = new GameObject("Wheel", typeof(RectTransform)).GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(260, 260);
                var wheel = rect.gameObject.AddComponent<WheelGraphic>();
                var fill = new Color(1f, .61f, .17f, 1);
                wheel.SetChance(.25f);
                Engine.Step();
                // A chance of 0.25 colours 45 quads of four vertices with the fill and 0.5 colours
                // 90, so the filled sector grows in proportion to the chance.
                Assert.Equal(45 * 4, wheel.Mesh.Colors.Count(c => c.Equals(fill)));
                // Each fill vertex has x and y of at least −0.001, so a quarter chance stays in
                // one quadrant.
                Assert.All(wheel.Mesh.Positions.Where((p, i) => wheel.Mesh.Colors[i].Equals(fill)), p => Assert.True(p.x >= -0.001f && p.y >= -0.001f));
                wheel.SetChance(.5f);
                Engine.Step();
                Assert.Equal(90 * 4, wheel.Mesh.Colors.Count(c => c.Equals(fill)));

                foreach (bool won in new[] { true, false })
                {
                    wheel.SetResult(won);
                    Engine.Step();
                    Color tick = won ? new Color(.4f, .85f, .56f, 1) : new Color(.78f, .3f, .22f, 1);
                    // After a result, 60 quads of ticks take the win or the loss colour.
                    Assert.Equal(60 * 4, wheel.Mesh.Colors.Count(c => c.Equals(tick)));
                }
            }
        }
    }
}
