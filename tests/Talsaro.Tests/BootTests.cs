/*
 * Checks that the boot log reports the main menu as ready and that the menu, when shown again,
 * offers New and Quit buttons.
 */
using System.Linq;
using Xunit;

namespace Talsaro.Tests
{
    [Collection("game")]
    public class BootTests
    {
        [Fact]
        public void BootReachesTheMainMenuWithItsButtons()
        {
            Assert.Contains(GameFixture.Log, l => l.StartsWith("[Boot] main menu ready"));
            Game.I.ShowMainMenu();
            Play.Frames(2);
            Assert.NotNull(Play.FindButton("New"));
            Assert.NotNull(Play.FindButton("Quit"));
        }
    }
}
