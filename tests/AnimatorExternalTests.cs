/*
 * Each test builds a temporary working directory holding Resources/Chars files for two platform
 * suffixes, resets the platform and the shared maps, and then creates characters and calls their
 * private Awake and OnDestroy by reflection. Results are judged by object identity: Assert.Same
 * means a character got an instance already held by another, and Assert.NotSame means a fresh
 * load.
 */
using System.IO;
using System.Reflection;
using UMono;
using UnityEngine;
using Xunit;

namespace UMono.Tests
{
    // One class: the share maps are static. Each test runs in its own working directory.
    public class AnimatorExternalTests : System.IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor changes directory, so this captures the
        /// directory that Dispose must restore.
        /// </summary>
        readonly string previous = Directory.GetCurrentDirectory();
        readonly string folder = Directory.CreateTempSubdirectory("umono").FullName;

        public AnimatorExternalTests()
        {
            // Resources.Load combines a relative path, so the files must be created under this
            // directory before any character starts.
            Directory.SetCurrentDirectory(folder);
            Directory.CreateDirectory("Resources/Chars");
            foreach (string platform in new[] { "_Android", "_iPhone" })
            {
                // LoadFromMemory splits the text at its first space into a type and a name, so
                // each asset is named after its file, for example Hero_Android.
                File.WriteAllText("Resources/Chars/Hero" + platform + ".bytes", "RuntimeAnimatorController Hero" + platform);
                File.WriteAllText("Resources/Chars/HeroAvatar" + platform + ".bytes", "Avatar HeroAvatar" + platform);
            }
            // Application.platform is static and one test changes it, so each test starts from
            // LinuxPlayer, which the tests expect to pick the _Android files.
            Application.platform = RuntimePlatform.LinuxPlayer;
            // The share maps outlive every instance, so entries left by an earlier test would
            // otherwise be reused here.
            AnimatorExternal.CleanAll();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }

        // Creates a character and calls its Awake, as the engine does.
        static AnimatorExternal Start(Animator animator, string controllerRes = "Chars/Hero", string avatarRes = "Chars/HeroAvatar", bool share = true)
        {
            var character = new AnimatorExternal { animator = animator, controllerRes = controllerRes, avatarRes = avatarRes, shareController = share, shareAvatar = share };
            Send(character, "Awake");
            return character;
        }

        static void Send(AnimatorExternal character, string message)
        {
            // Awake and OnDestroy are non-public instance methods, and only that binding finds
            // them.
            typeof(AnimatorExternal).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(character, null);
        }

        [Fact]
        public void AwakeLoadsTheResourcesNamedForThePlatform()
        {
            Animator android = Start(new Animator()).animator;
            Assert.Equal("Hero_Android", android.runtimeAnimatorController.name);
            Assert.Equal("HeroAvatar_Android", android.avatar.name);

            // Switching platform between characters checks that the iPhone character gets its own
            // files rather than the Android objects already loaded.
            Application.platform = RuntimePlatform.IPhonePlayer;
            Animator iPhone = Start(new Animator()).animator;
            Assert.Equal("Hero_iPhone", iPhone.runtimeAnimatorController.name);
            Assert.Equal("HeroAvatar_iPhone", iPhone.avatar.name);
        }

        [Fact]
        public void SharedObjectIsReleasedAfterTheLastCharacter()
        {
            AnimatorExternal first = Start(new Animator());
            AnimatorExternal second = Start(new Animator());
            Assert.Same(first.animator.runtimeAnimatorController, second.animator.runtimeAnimatorController);
            Assert.Same(first.animator.avatar, second.animator.avatar);

            // The second character still holds the objects, so the third is expected to get those
            // same instances.
            Send(first, "OnDestroy");
            AnimatorExternal third = Start(new Animator());
            Assert.Same(first.animator.runtimeAnimatorController, third.animator.runtimeAnimatorController);

            // Only after every holder is destroyed does the next character get new objects.
            Send(second, "OnDestroy");
            Send(third, "OnDestroy");
            Animator next = Start(new Animator()).animator;
            Assert.NotSame(first.animator.runtimeAnimatorController, next.runtimeAnimatorController);
            Assert.NotSame(first.animator.avatar, next.avatar);
        }

        [Fact]
        public void UnsharedCharacterGetsItsOwnCopy()
        {
            Animator shared = Start(new Animator()).animator;
            AnimatorExternal own = Start(new Animator(), share: false);
            Assert.NotSame(shared.runtimeAnimatorController, own.animator.runtimeAnimatorController);
            Assert.NotSame(shared.avatar, own.animator.avatar);

            // Destroying the unshared character must leave the shared entry in place for the next
            // character.
            Send(own, "OnDestroy");
            Animator next = Start(new Animator()).animator;
            Assert.Same(shared.runtimeAnimatorController, next.runtimeAnimatorController);
            Assert.Same(shared.avatar, next.avatar);
        }

        [Fact]
        public void MissingOrEmptyResourceAndMissingAnimator()
        {
            // Debug.LogWarning writes to Console.Error, so swapping in a StringWriter captures the
            // warnings; the stream is put back right after Start.
            TextWriter standardError = System.Console.Error;
            var warnings = new StringWriter();
            System.Console.SetError(warnings);
            Animator missing = Start(new Animator(), "Chars/Nobody", "Chars/NobodyAvatar").animator;
            System.Console.SetError(standardError);
            Assert.Null(missing.runtimeAnimatorController);
            Assert.Null(missing.avatar);
            // The _Android suffix in the message shows that the platform name is added before the
            // lookup.
            Assert.Contains("Failed to load controller: Chars/Nobody_Android", warnings.ToString());
            Assert.Contains("Failed to load avatar: Chars/NobodyAvatar_Android", warnings.ToString());

            var controller = new RuntimeAnimatorController();
            var avatar = new Avatar();
            // An empty controller path and a null avatar path are expected to leave the animator's
            // preset objects untouched.
            Animator empty = Start(new Animator { runtimeAnimatorController = controller, avatar = avatar }, "", null).animator;
            Assert.Same(controller, empty.runtimeAnimatorController);
            Assert.Same(avatar, empty.avatar);

            // Without an animator nothing is loaded, so nothing is cached for the next character.
            Start(null);
            // With the file gone, only a cached entry could still supply a controller, so null
            // confirms that Start(null) cached nothing.
            File.Delete("Resources/Chars/Hero_Android.bytes");
            Assert.Null(Start(new Animator()).animator.runtimeAnimatorController);
        }

        [Fact]
        public void CleanAllDropsEveryEntry()
        {
            AnimatorExternal first = Start(new Animator());
            // Clearing the maps while a character is alive checks that its later OnDestroy still
            // runs and that the next character loads new objects.
            AnimatorExternal.CleanAll();
            Send(first, "OnDestroy");

            Animator next = Start(new Animator()).animator;
            Assert.NotSame(first.animator.runtimeAnimatorController, next.runtimeAnimatorController);
            Assert.NotSame(first.animator.avatar, next.avatar);
        }
    }
}
