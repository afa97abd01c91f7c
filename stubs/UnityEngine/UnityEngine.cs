// A plain stand-in for the Unity engine, which cannot run here: only the members that UMono calls.
// A packed resource is the file Resources/<path>.bytes under the working directory, and a stand-in
// asset bundle's bytes are the text "<type> <name>", the type being RuntimeAnimatorController or Avatar.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class MonoBehaviour : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
    }

    public class Animator : Object
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
    }

    public class TextAsset : Object
    {
        public byte[] bytes;
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine("Resources", path + ".bytes");
            return File.Exists(file) ? new TextAsset { bytes = File.ReadAllBytes(file) } as T : null;
        }
    }

    public class AssetBundle
    {
        public Object mainAsset;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] parts = Encoding.UTF8.GetString(binary).Trim().Split(' ', 2);
            Object asset = parts[0] switch
            {
                "RuntimeAnimatorController" => new RuntimeAnimatorController(),
                "Avatar" => new Avatar(),
                _ => throw new ArgumentException("Not a stand-in asset bundle: " + parts[0]),
            };
            asset.name = parts[1];
            return new AssetBundle { mainAsset = asset };
        }

        // The bundle lets go of its data; objects already loaded from it stay as they are.
        public void Unload(bool unloadAllLoadedObjects)
        {
            mainAsset = null;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        IPhonePlayer,
        LinuxPlayer,
    }

    public static class Application
    {
        public static RuntimePlatform platform = OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
