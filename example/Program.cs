// Plays the engine's part: creates characters with AnimatorExternal, calls Awake and OnDestroy as the
// engine does, and prints what each animator got. Resources are read from Resources/ in the working directory.
using System;
using System.Reflection;
using UMono;
using UnityEngine;

class Program
{
    static int Main(string[] args)
    {
        // "--no-share" may appear anywhere among the arguments. All the other arguments must be
        // exactly the controller and avatar paths, and the flag sets both shareController and
        // shareAvatar.
        bool share = Array.IndexOf(args, "--no-share") < 0;
        string[] paths = Array.FindAll(args, arg => arg != "--no-share");
        if (paths.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run -- <controllerRes> <avatarRes> [--no-share]");
            return 2;
        }

        AnimatorExternal first = Start(paths, share);
        Console.WriteLine("character 1: controller " + Show(first.animator.runtimeAnimatorController) + ", avatar " + Show(first.animator.avatar));
        AnimatorExternal second = Start(paths, share);
        // Character 2 is compared with character 1's objects, so the output shows whether both got
        // the same instance or separate copies.
        Console.WriteLine("character 2: controller " + Show(second.animator.runtimeAnimatorController, first.animator.runtimeAnimatorController, "its own copy")
            + ", avatar " + Show(second.animator.avatar, first.animator.avatar, "its own copy"));

        Send(first, "OnDestroy");
        Send(second, "OnDestroy");
        Console.WriteLine("characters 1 and 2 destroyed");
        // Both earlier characters are destroyed by now. A different object from character 1's
        // means the resources were loaded again.
        AnimatorExternal third = Start(paths, share);
        Console.WriteLine("character 3: controller " + Show(third.animator.runtimeAnimatorController, first.animator.runtimeAnimatorController, "read again")
            + ", avatar " + Show(third.animator.avatar, first.animator.avatar, "read again"));
        return 0;
    }

    static AnimatorExternal Start(string[] paths, bool share)
    {
        var character = new AnimatorExternal { animator = new Animator(), controllerRes = paths[0], avatarRes = paths[1], shareController = share, shareAvatar = share };
        Send(character, "Awake");
        return character;
    }

    static void Send(AnimatorExternal character, string message)
    {
        // Awake and OnDestroy are non-public, so they are found by reflection. A wrong name makes
        // GetMethod return null, and the Invoke then throws.
        typeof(AnimatorExternal).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(character, null);
    }

    static string Show(UnityEngine.Object asset, UnityEngine.Object first = null, string other = null)
    {
        if (asset == null)
        {
            return "none";
        }
        // Without a label there is nothing to compare against, so only the name is printed.
        if (other == null)
        {
            return asset.name;
        }
        return asset.name + (asset == first ? " (same object as character 1's)" : " (" + other + ")");
    }
}
