/*
 * Tests the dart puzzle helper. A board is set up with a stage string and the collider FSM in
 * "Camera Move 2". After that, the mod builds a panel whose TextMeshPro text is the stage's
 * equation in colored markup. It also tints the odd board numbers through each renderer's property
 * block. A stage string it can't read logs a warning naming the bad sector and hides the panel.
 */
using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class DartsEquationTests
{
    /// <summary>
    /// The color is read from the renderer's property block, not its material. A renderer the mod
    /// never touched therefore gives default(Color).
    /// </summary>
    private static Color Ramp(Renderer r)
    {
        var b = new MaterialPropertyBlock();
        r.GetPropertyBlock(b);
        return b.GetColor("_RampColor2");
    }

    // The dart board at stage `raw`, its font loaded and the camera moved to it.
    private static DartsStageManager Board(string raw)
    {
        // The asset is created and dropped at once. Only its name, "TypeNeat SDF", is given.
        _ = new TMP_FontAsset { name = "TypeNeat SDF" };
        var board = World.Go("Dartboard System/Dartboard New").AddComponent<DartsStageManager>();
        board.CurrentStage = new DartsStage { RawString = raw };
        var collider = World.Fsm("Dartboard System/Darts - First Collider");
        collider.State("Camera Move 2");
        collider.Fsm.SetState("Camera Move 2");
        return board;
    }

    [Fact]
    public void ShowsTheStageEquationAndTintsOddNumbers()
    {
        Mod.Scene();
        using var on = Mod.With("DartsEquation_Enabled", true);
        var numbers = new[] { "5", "20" }.Select(n =>
        {
            var r = World.Go($"Dartboard System/{n} holder/{n}").AddComponent<Renderer>();
            // The shared material is set to white. So any tint that Ramp sees has to come from a
            // property block, not from the material.
            r.sharedMaterial = new Material();
            r.sharedMaterial.SetColor("_RampColor2", Color.white);
            return r;
        }).ToArray();
        Board("00AS,20AA,5AS,3BM,5EW,9BD,9EX");

        // The panel appears on some later frame, and one more frame fills in its text.
        Mod.RunUntil(() => GameObject.Find("BluePrinceQoL DartsEquation") != null);
        Mod.Frame();
        Assert.Equal("<color=#76CEE5>(</color><color=#76CEE5>+</color>20 <color=#FFF51E>-</color> (5×2)<color=#76CEE5>)<sup>2</sup></color>"
            + " <color=#B47097>×</color> 3<color=#9A9A9A><s> ÷ 9</s></color>",
            GameObject.Find("BluePrinceQoL DartsEquation/Panel/Text").GetComponent<TextMeshProUGUI>().text);
        // The odd number 5 is tinted light red (1, 0.7, 0.7). The even number 20 gets no block
        // color at all.
        Assert.Equal((new Color(1f, 0.7f, 0.7f), default(Color)), (Ramp(numbers[0]), Ramp(numbers[1])));
        Assert.False(Mod.Logged("[ERROR]"));
    }

    [Fact]
    public void MalformedStageIsWarnedAndHidesThePanel()
    {
        Mod.Scene();
        using var on = Mod.With("DartsEquation_Enabled", true);
        var board = Board("00AS,20AA");
        Mod.RunUntil(() => GameObject.Find("BluePrinceQoL DartsEquation") != null);
        var panel = GameObject.Find("BluePrinceQoL DartsEquation");

        // The stage is replaced under a visible panel. The next frame rereads it, and since the
        // sector can't be read, the panel is switched off rather than left showing the old
        // equation.
        board.CurrentStage = new DartsStage { RawString = "00AS,20AA,9B" };
        Mod.Frame();
        Assert.True(Mod.Logged("[WARNING] [DartsEquation] can't read dart puzzle '00AS,20AA,9B': sector '9B'"));
        Assert.False(panel.activeSelf);
    }
}
