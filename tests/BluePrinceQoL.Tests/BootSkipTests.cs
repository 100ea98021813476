/*
 * Tests the boot skip on the Main Menu scene. With the Menu System FSM present, the Logo Slates
 * timings are cut, the logo's activation is switched off, and the menu fade follows the
 * preference. Without that FSM a warning is logged and everything stays as it was.
 */
using Il2CppHutongGames.PlayMaker.Actions;
using Xunit;

namespace BluePrinceQoL.Tests;

public class BootSkipTests
{
    [Fact]
    public void SlatesShortenedLogosHiddenMenuFadeFromPreference()
    {
        Mod.Scene("Main Menu");
        using var _ = Mod.With("BootSkip_MenuFadeIn", 1.5f);
        var menu = World.Fsm("Menu System");
        var logo = new ActivateGameObject { gameObject = World.Target(World.Go("Dogubomb")), activate = true };
        var other = new ActivateGameObject { gameObject = World.Target(World.Go("Menu Camera")), activate = true };
        var wait = World.Wait(3f);
        var slateFade = new DotweenEaseColor { duration = 1f, setDelay = 0.5f };
        var menuFade = new DotweenEaseColor { duration = 3f, setDelay = 1f };
        menu.State("Logo Slates", logo, other, wait, slateFade);
        menu.State("Activate Main Menu", menuFade);

        // The states are built before the scene event, because the mod reads them when it hears of
        // the scene.
        Mod.Instance.OnSceneWasInitialized(0, "Main Menu"); // the scene's objects exist when the mod hears of it

        Assert.Equal((0.05f, 0.05f, 0f), (wait.time.Value, slateFade.duration.Value, slateFade.setDelay.Value));
        // The menu fade is not shortened like the slates. It takes the preference's 1.5 s and
        // loses its delay.
        Assert.Equal((1.5f, 0f), (menuFade.duration.Value, menuFade.setDelay.Value));
        Assert.False(logo.Enabled);
        // Only the activation aimed at the logo object is switched off. One aimed at another
        // object stays on.
        Assert.True(other.Enabled);
        Assert.True(Mod.Logged("[BootSkip] shortened 5 logo timings, logos hidden (1)"));
    }

    [Fact]
    public void NoMenuSystemFsmWarnsAndLeavesTheLogos()
    {
        Mod.Scene("Main Menu");
        // The object carries an FSM of another name, so a lookup by the FSM's name finds nothing.
        var menu = World.Fsm("Menu System", "Menu Music");   // the object is there, its "FSM" is not
        var logo = new ActivateGameObject { gameObject = World.Target(World.Go("Dogubomb")), activate = true };
        var wait = World.Wait(3f);
        menu.State("Logo Slates", logo, wait);

        Mod.Instance.OnSceneWasInitialized(0, "Main Menu");

        Assert.True(Mod.Logged("[BootSkip] 'Menu System' FSM not found; logos unchanged"));
        Assert.Equal(3f, wait.time.Value);
        Assert.True(logo.Enabled);
    }
}
