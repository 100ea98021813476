namespace BluePrinceQoL.Features;
public partial class TerminalFeature
{
    private void FlushPending() { }
    private string[] Labels(Menu m, int count) => null!;
}
