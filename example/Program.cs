/*
 * Loads the mod from beside the program, then runs two scenes six seconds each.
 */
using System.Reflection;
using BluePrinceQoL.Example;

var dll = Path.Combine(AppContext.BaseDirectory, "BluePrinceQoL.dll");
var mod = MelonHost.Load(Assembly.LoadFrom(dll));
foreach (var scene in new[] { "Main Menu", "Mount Holly Estate" })
{
    MelonHost.LoadScene(mod, scene);
    MelonHost.Run(mod, 6f);
}
