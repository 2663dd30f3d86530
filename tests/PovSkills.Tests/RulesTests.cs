/*
 * Checks two helpers of the bridge. Reflect records only the first required member lookup that
 * fails, prefixed with the side the type belongs to. Plugin.Guard runs a patch body until it
 * throws once, then keeps it off, runs the cleanup and logs one error.
 */
using System;
using System.Linq;
using LanlaNia.Components;
using LanlaNia.PovSkills;
using Xunit;

namespace PovSkills.Tests
{
    public class RulesTests
    {
        public RulesTests() => Host.Start();

        [Fact]
        public void Reflect_names_the_side_and_member_of_the_first_required_miss()
        {
            // Begin clears Missing. A lookup made with need: false does not set it.
            Reflect.Begin();
            Reflect.Method(typeof(Tooltip), "Gone", need: false);
            Assert.Null(Reflect.Missing);
            Reflect.Info(typeof(ItemDrop.ItemData), "m_gone");
            // Missing keeps the first required miss, m_gone, and the later miss of Gone does not
            // replace it.
            Reflect.Method(typeof(Tooltip), "Gone");
            Assert.Equal("game ItemDrop.ItemData.m_gone", Reflect.Missing);
            Reflect.Begin();
            Reflect.Static<float>(typeof(Tooltip), "_width");
            Assert.Null(Reflect.Missing);
            // Asking for the same float field as an int counts as a miss.
            Reflect.Static<int>(typeof(Tooltip), "_width");
            Assert.Equal("TalmeVik LanlaNia.Components.Tooltip._width", Reflect.Missing);
            Reflect.Begin();
            // A nested type that is not found is reported too, prefixed with its side.
            Reflect.Inner(typeof(PassiveTree.RuneChest), "Cell");
            Assert.Equal("PoV PassiveTree.RuneChest.Cell", Reflect.Missing);
        }

        [Fact]
        public void Guard_turns_a_patch_off_after_its_first_throw_and_puts_things_back()
        {
            bool broken = false;
            int runs = 0, cleanups = 0;
            Action body = () => { runs++; throw new InvalidOperationException("boom"); };
            // The second call skips the body because the first throw set broken. Hence one run,
            // one cleanup and exactly one logged error line.
            Plugin.Guard(ref broken, "probe patch", body, () => cleanups++);
            Plugin.Guard(ref broken, "probe patch", body, () => cleanups++);
            Assert.True(broken);
            Assert.Equal(1, runs);
            Assert.Equal(1, cleanups);
            Assert.Single(Host.Log, l => l.StartsWith("[Error:SeneaL PoV Bridge] probe patch turned off: System.InvalidOperationException: boom"));
        }
    }
}
