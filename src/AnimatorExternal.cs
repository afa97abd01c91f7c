using UnityEngine;
using System.Collections.Generic;

namespace UMono
{
    /// <summary>
    /// Name rule: for each controller, we have two asset name, for iPhone and Android
    /// Controller name rule: Controller path + "_iPhone", Controller path + "_Android"
    /// Avatar name rule: Avatar path + "_iPhone", Avatar path + "_Android"
    /// </summary>
    [System.Serializable]
    public class AnimatorExternal : MonoBehaviour
    {
        public Animator animator;

        /// <summary>
        /// Controller's bundle folder path.
        /// </summary>
        public string controllerFolder;
        /// <summary>
        /// Controller's name.
        /// </summary>
        public string controllerName;
        /// <summary>
        /// Controller load resource path.
        /// </summary>
        public string controllerRes;

        /// <summary>
        /// Avatar's bundle folder path.
        /// </summary>
        public string avatarFolder;
        /// <summary>
        /// Avatar's name.
        /// </summary>
        public string avatarName;
        /// <summary>
        /// Avatar load resource path.
        /// </summary>
        public string avatarRes;

        /// <summary>
        /// When this is true, characters with the same resolved path get one loaded object, which
        /// is released after the last of them is destroyed.
        /// </summary>
        public bool shareController = true;
        public bool shareAvatar = true;

        private static Dictionary<string, RuntimeAnimatorController> ControllerShareMap = new Dictionary<string, RuntimeAnimatorController>();
        private static Dictionary<string, Avatar> AvatarShareMap = new Dictionary<string, Avatar>();

        // reference count of shared avatars and controllers
        private static Dictionary<string, int> CountMap = new Dictionary<string, int>();

        // CleanAll starts a new round. A character's shared loads count only in the round in which
        // Awake made them; -1 means Awake had no animator and counted nothing.
        private static int CleanRound = 0;
        private int loadRound = -1;

        /// <summary>
        /// This runs when the component is created, so the controller and avatar are assigned
        /// before other scripts use the animator.
        /// </summary>
        void Awake()
        {
            // Without an animator, nothing is loaded or counted.
            if (animator != null)
            {
                loadRound = CleanRound;

                // An empty resource path means no controller is loaded, and the animator keeps its
                // own.
                if (!string.IsNullOrEmpty(controllerRes))
                {
                    string path = GetControllerPath();
                    animator.runtimeAnimatorController = LoadController(path, shareController);
                }

                if (!string.IsNullOrEmpty(avatarRes))
                {
                    string path = GetAvatarPath();
                    animator.avatar = LoadAvatar(path, shareAvatar);
                }
            }
        }

        string GetControllerPath()
        {
            return GetResourcePathWithPlatform(controllerRes);
        }

        string GetAvatarPath()
        {
            return GetResourcePathWithPlatform(avatarRes);
        }

        void OnDestroy()
        {
            if (!string.IsNullOrEmpty(controllerRes))
            {
                string path = GetControllerPath();

                // Counts change only for paths still in the share map and loaded in this round, which
                // mirrors the shared load done in Awake.
                if (shareController && loadRound == CleanRound && ControllerShareMap.ContainsKey(path))
                {
                    CountMap[path]--;

                    // When the last user is destroyed, the entry is dropped. The next load of that
                    // path reads the resource again.
                    if (CountMap[path] == 0)
                    {
                        CountMap.Remove(path);
                        ControllerShareMap.Remove(path);
                    }
                }
            }

            if (!string.IsNullOrEmpty(avatarRes))
            {
                string path = GetAvatarPath();

                if (shareAvatar && loadRound == CleanRound && AvatarShareMap.ContainsKey(path))
                {
                    CountMap[path]--;

                    if (CountMap[path] == 0)
                    {
                        CountMap.Remove(path);
                        AvatarShareMap.Remove(path);
                    }
                }
            }
        }

        static string GetResourcePathWithPlatform(string path)
        {
            // OSX editor and player builds use the iPhone assets. For example, "Chars/Hero"
            // becomes "Chars/Hero_iPhone" on those platforms and "Chars/Hero_Android" everywhere
            // else.
            if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
            {
                return path + "_iPhone";
            }
            else
            {
                return path + "_Android";
            }
        }

        public static RuntimeAnimatorController LoadController(string resoucePath, bool share)
        {
            // A shared hit only increases the count. Only the first load of a path reads the
            // resource, adds the entry and starts its count at 1.
            if (share && ControllerShareMap.ContainsKey(resoucePath))
            {
                CountMap[resoucePath]++;

                return ControllerShareMap[resoucePath];
            }

            RuntimeAnimatorController controller = LoadControllerDirect(resoucePath);

            // A non-shared load is never stored or counted, so every caller gets its own loaded
            // copy.
            if (share)
            {
                ControllerShareMap.Add(resoucePath, controller);
                CountMap.Add(resoucePath, 1);
            }

            return controller;
        }

        public static RuntimeAnimatorController LoadControllerDirect(string resoucePath)
        {
            // The packed resource is stored as a TextAsset whose bytes are a whole asset bundle.
            // The controller is that bundle's main asset.
            TextAsset asset = Resources.Load<TextAsset>(resoucePath);

            // A missing resource gives null, and the caller assigns that to the animator as is.
            if (asset == null)
            {
                Debug.LogWarning("Failed to load controller: " + resoucePath);
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromMemory(asset.bytes);
            RuntimeAnimatorController raw = bundle.mainAsset as RuntimeAnimatorController;
            // Unload(false) frees the bundle's data but keeps the controller that was already
            // loaded from it, so the returned object stays usable. The same bundle bytes can then
            // be loaded again later.
            bundle.Unload(false);

            return raw;
        }

        public static Avatar LoadAvatar(string resoucePath, bool share)
        {
            if (share && AvatarShareMap.ContainsKey(resoucePath))
            {
                CountMap[resoucePath]++;

                return AvatarShareMap[resoucePath];
            }

            Avatar avatar = LoadAvatarDirect(resoucePath);

            if (share)
            {
                AvatarShareMap.Add(resoucePath, avatar);
                CountMap.Add(resoucePath, 1);
            }

            return avatar;
        }

        public static Avatar LoadAvatarDirect(string resoucePath)
        {
            TextAsset asset = Resources.Load<TextAsset>(resoucePath);

            if (asset == null)
            {
                Debug.LogWarning("Failed to load avatar: " + resoucePath);
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromMemory(asset.bytes);
            Avatar raw = bundle.mainAsset as Avatar;
            bundle.Unload(false);

            return raw;
        }

        /// <summary>
        /// This drops every cached entry and count. A later OnDestroy of a character loaded before it
        /// changes nothing.
        /// </summary>
        public static void CleanAll()
        {
			ControllerShareMap.Clear();
			CountMap.Clear();
			AvatarShareMap.Clear();
			CleanRound++;
        }
    }
}
