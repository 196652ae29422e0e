/*
 * Holds a pawn, a forbid group and a downing flag together with a list of things recorded under
 * them.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace IxviVel;

public sealed class ForbidScope
{
    public readonly Pawn Pawn;
    public readonly ForbidGroup Group;
    public readonly bool Downing;
    public readonly List<Thing> Recorded = new List<Thing>();

    public ForbidScope(Pawn pawn, ForbidGroup group, bool downing)
    {
        Pawn = pawn;
        Group = group;
        Downing = downing;
    }
}
