// Stand-in of the game's own assembly (not the real game): namespaces of the game that the plugin names in
// `using` lines but reaches no type of (the stand-in's types live in the global namespace).
namespace GK { internal static class NamespaceOf { } }
namespace GK.CharactersRelated { internal static class NamespaceOf { } }
namespace GameplayEngine.Instances.Characters.Players { internal static class NamespaceOf { } }
namespace LL.Scripts.UI.World { internal static class NamespaceOf { } }
