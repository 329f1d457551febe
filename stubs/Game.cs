// Stand-in for the game's own types that Plugin.cs uses, which no registry serves: the player with
// its sprint fields, guns with their fire constraints, and the game's mod attribute.
using System;
using Pigeon.Movement;
using UnityEngine;

namespace Pigeon.Movement
{
    public class Player : MonoBehaviour
    {
        public static Player LocalPlayer;

        public bool isTryingToSprint;
        public bool wantsToSprint;
    }
}

/// <summary>Whether an action, such as firing, may go on during another, such as sprinting.</summary>
public enum ActionRule { CannotPerformDuring, CanPerformDuring }

public class FireConstraints
{
    public ActionRule canFireWhileSprinting;
}

public class GunData
{
    public FireConstraints fireConstraints = new FireConstraints();
}

public class Gun : MonoBehaviour
{
    private readonly GunData gunData = new GunData();
    private readonly Player _owner;

    public bool Active = true;

    public Gun(Player owner, ActionRule canFireWhileSprinting)
    {
        _owner = owner;
        CanFireWhileSprinting = canFireWhileSprinting;
    }

    public ActionRule CanFireWhileSprinting
    {
        get => gunData.fireConstraints.canFireWhileSprinting;
        set => gunData.fireConstraints.canFireWhileSprinting = value;
    }
}

[Flags]
public enum ModFlags { IsClientSide = 1 }

[AttributeUsage(AttributeTargets.Class)]
public class MycoModAttribute : Attribute
{
    public MycoModAttribute(string id, ModFlags flags) { }
}
