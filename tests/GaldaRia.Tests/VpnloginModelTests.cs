/*
 * Checks VpnloginModel's change notification. ChangeNameCommand sets Username to Walter with
 * exactly one PropertyChanged and then reports it cannot run again, and reassigning unchanged
 * values raises nothing.
 */
using System.Collections.Generic;
using GaldaRia;
using Xunit;

namespace GaldaRia.Tests
{
    public class VpnloginModelTests
    {
        [Fact]
        public void ChangeNameCommandSetsWalterOnceAndNotifies()
        {
            var model = new VpnloginModel();
            var changed = new List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            model.ChangeNameCommand.Execute(null);

            Assert.Equal("Walter", model.Username);
            Assert.Equal(new[] { "Username" }, changed);
            // After a single Execute, the command must report that it can no longer run.
            Assert.False(model.ChangeNameCommand.CanExecute(null));
        }

        [Fact]
        public void SettingTheSameValueRaisesNothing()
        {
            var model = new VpnloginModel { Username = "kim", Password = "secret" };
            var changed = new List<string>();
            // The handler is attached after the initializer, so only the two reassignments below
            // could be recorded.
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            model.Username = "kim";
            model.Password = "secret";

            Assert.Empty(changed);
        }
    }
}
