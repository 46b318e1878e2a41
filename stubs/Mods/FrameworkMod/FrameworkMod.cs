// A made-up mod that only the GK2 Mod Framework stand-in (stubs/Mods/Framework) loads, from its own assembly with no
// BepInEx plugin in it (not any published mod): the framework registers it, and that is all it does.
using GK2.Framework;

namespace TidyGraves
{
    public class TidyGravesMod : FrameworkMod
    {
        public override ModMetadata Metadata { get; } = new ModMetadata { Id = "example.gk2fw.tidygraves", Name = "Tidy Graves", Version = "1.0.0" };
    }
}
