using UnityEngine;
using Verse;

namespace IxviVel;

// The mod's own textures, loaded once at startup.
[StaticConstructorOnStartup]
public static class TexUI
{
    public static readonly Texture2D MakeDefault = ContentFinder<Texture2D>.Get("UI/IxviVel/MakeDefault");
}
