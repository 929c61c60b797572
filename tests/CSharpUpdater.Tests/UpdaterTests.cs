/*
 * End-to-end xUnit tests for the C# updater. Each test fills the configuration, runs the updater
 * over a fixed API file plus its own scripts, and checks the returned files, their rewritten text,
 * the pass flag and the messages a recording listener receives. The API marks its old members
 * Obsolete, and the first test shows that without forcing, a file with no diagnostics is not
 * rewritten. xUnit creates a new instance for each test, so config, log and parameters start fresh
 * every time.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Old members carry Obsolete so that using them raises a diagnostic; Trace's attribute
        /// makes its use an error. Window, Other and Game.UI hold look-alike names that must stay
        /// unchanged.
        /// </summary>
        const string Api = @"using System;
namespace Game.Engine
{
    public class Component
    {
        [Obsolete] public Light light { get { return null; } }
        public T GetComponent<T>() { return default(T); }
        [Obsolete] public Component AddComponent(string type) { return null; }
        public T AddComponent<T>() where T : Component, new() { return new T(); }
    }
    public class Light : Component { }
    public class Body : Component { [Obsolete] public bool useConeFriction { get; set; } }
}
namespace Game
{
    public static class Logger { [Obsolete] public static void Log(string m, int l) { } }
    public static class Debug { public static void Print(string m, int l) { } }
    public static class Screen { [Obsolete] public static bool lockCursor { get; set; } public static bool cursorLocked { get; set; } }
    public static class Window { public static bool lockCursor { get; set; } public static void Log(string m, int l) { } }
    public static class Api
    {
        [Obsolete] public static void Move(int a, string b) { }
        public static void Move(string b, int a) { }
        [Obsolete] public static void Fade(float t, bool b) { }
        public static void Fade(float t) { }
        [Obsolete] public static void ResetLegacy() { }
        [Obsolete(""Use Print (UnityUpgradable)"", true)] public static void Trace() { }
    }
    [Obsolete] public class GUIText { public static int Count; }
}
namespace Game.UI { public class Text { } }
namespace Other { public class GUIText { } }
";

        readonly ConfigurationProvider config = new ConfigurationProvider();
        readonly Recorder log = new Recorder();
        readonly UpdaterParameters parameters = new UpdaterParameters { References = new[] { typeof(object).Assembly.Location } };
        /// <summary>
        /// Run sets this field so a test can read RequiresMorePasses after the run.
        /// </summary>
        CSharpUpdater updater;

        class Recorder : IAPIUpdaterListener
        {
            public readonly List<string> Messages = new List<string>();

            public void Log(LogLevel level, string format, params object[] args)
            {
                // The level is ignored, so every message is kept, already formatted, for Contains
                // and StartsWith checks.
                Messages.Add(string.Format(format, args));
            }
        }

        static TypeReferenceSpec Type(string fullName)
        {
            // The name is split at its last dot: "Game.Old.Timer" gives the namespace "Game.Old"
            // and the name "Timer". A name with no dot makes Substring(0, -1) throw, so every
            // caller passes a qualified name.
            var dot = fullName.LastIndexOf('.');
            return new TypeReferenceSpec(fullName.Substring(0, dot), fullName.Substring(dot + 1));
        }

        static MemberReferenceSpec Member(string fullName)
        {
            var dot = fullName.LastIndexOf('.');
            // Example: "Game.Screen.lockCursor" gives the type Game.Screen and the member
            // lockCursor, with no member type.
            return new MemberReferenceSpec(Type(fullName.Substring(0, dot)), fullName.Substring(dot + 1));
        }

        List<SourceFile> Run(bool forceUpdate, params SourceFile[] scripts)
        {
            updater = new CSharpUpdater(config, forceUpdate, log);
            // The API file goes first among the inputs. The tests expect it never to come back,
            // since only the scripts change.
            return updater.Update(scripts.Prepend(new SourceFile("Api.cs", Api)).ToArray(), parameters).ToList();
        }

        string UpdateScript(string script)
        {
            // Single also asserts that exactly one file came back.
            return Run(false, new SourceFile("Script.cs", script)).Single().Contents;
        }

        [Fact]
        public void ReturnsOnlyChangedFilesAndChecksOnlyFilesWithDiagnosticsUnlessForced()
        {
            config.MemberReferencesToReplace.Add(new ReplacementConfig<MemberReferenceSpec, string>(Member("Game.Screen.lockCursor"), "cursorLocked"));
            var withWarning = "class A { bool b = Game.Screen.lockCursor; }";
            var withoutDiagnostic = "#pragma warning disable 612\nclass B { bool b = Game.Screen.lockCursor; }";

            // Unforced, only A is returned. Forced, B is rewritten and returned as well.
            var updated = Run(false, new SourceFile("A/Same.cs", withWarning), new SourceFile("B/Same.cs", withoutDiagnostic));
            Assert.Equal(new[] { "A/Same.cs" }, updated.Select(f => f.FileName));
            Assert.Equal("class A { bool b = Game.Screen.cursorLocked; }", updated[0].Contents);
            updated = Run(true, new SourceFile("A/Same.cs", withWarning), new SourceFile("B/Same.cs", withoutDiagnostic));
            Assert.Equal(new[] { "A/Same.cs", "B/Same.cs" }, updated.Select(f => f.FileName));
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("-", true)]
        [InlineData("", false)]
        public void UnsafeFeatureReachesTheCompilationAndItsErrorsReachTheListener(string unsafeFeature, bool expectError)
        {
            // A null case leaves Features with no "unsafe" entry.
            if (unsafeFeature != null)
                parameters.Features["unsafe"] = unsafeFeature;
            Run(false, new SourceFile("S.cs", "class S { unsafe void M() { Game.Api.Trace(); } }"));

            // CS0227 is the compiler's error for unsafe code in a compilation that does not allow
            // it.
            Assert.Equal(expectError, log.Messages.Any(m => m.Contains("CS0227")));
            // An error whose message holds "(UnityUpgradable)" is not logged.
            Assert.DoesNotContain(log.Messages, m => m.Contains("CS0619"));
        }

        [Fact]
        public void DefinesReachTheParser()
        {
            config.MemberReferencesToReplace.Add(new ReplacementConfig<MemberReferenceSpec, string>(Member("Game.Screen.lockCursor"), "cursorLocked"));
            var script = new SourceFile("S.cs", "#if GAME\nclass S { bool b = Game.Screen.lockCursor; }\n#endif");

            // Without GAME the class is inactive code, so nothing binds and nothing comes back.
            // The same SourceFile can be reused because its text was not changed.
            Assert.Empty(Run(false, script));
            parameters.Defines = new[] { "GAME" };
            Assert.Contains("Game.Screen.cursorLocked", Run(false, script).Single().Contents);
        }

        [Fact]
        public void NamespaceChangerMovesBareAndQualifiedTypesDropsTheUsingAndSkipsClashes()
        {
            // Only Timer's rule asks for a forced round.
            config.MoveToNamespace.Add(new MoveToNamespaceConfig(Type("Game.Old.Timer"), "Game.Timers", forceUpdateRound: true));
            config.MoveToNamespace.Add(new MoveToNamespaceConfig(Type("Game.Old.Clock"), "Game.Timers"));
            var script = new SourceFile("S.cs", "using Game.Old;\nclass S { Timer a; Game.Old.Clock b; }");
            // C.cs declares its own Timer, so moving Game.Old.Timer would clash there.
            var clash = new SourceFile("C.cs", "using Game.Old;\nnamespace Mine { class Timer { } class C { Timer t; } }");

            // Assert.Equal compares these SourceFiles by reference, so the result holds the very
            // object that was passed in, rewritten in place, and C.cs is not returned.
            Assert.Equal(new[] { script }, Run(false, script, clash));
            // The using line is dropped but its newline stays. Both the bare reference and the
            // qualified one become Game.Timers names.
            Assert.Equal("\nclass S { Game.Timers.Timer a; Game.Timers.Clock b; }", script.Contents);
            // A later rewrite without a forced round keeps the earlier request for one.
            Assert.True(updater.RequiresMorePasses);
            // The skip message names the clashing type and its location through PathAndLocation.
            Assert.Contains(log.Messages, m => m.StartsWith("Skipping update because type 'Timer'") && m.Contains("'Mine.Timer' in 'C.cs(2,"));
        }

        [Fact]
        public void PropertyShortcutBecomesGetComponentQualifiedWithTheFullNamespaceWhereNotImported()
        {
            config.PropertiesToReplace.Add(new PropertyReplacementConfig(Member("Game.Engine.Component.light"), "Light"));
            var imported = new SourceFile("A.cs", "using Game.Engine;\nclass A : Component { object M() { return light; } }");
            // A imports Game.Engine, so the short name Light is enough. B does not, so the name is
            // qualified, and the this. receiver is kept.
            var notImported = new SourceFile("B.cs", "class B : Game.Engine.Component { object M() { return this.light; } }");

            Run(false, imported, notImported);
            Assert.Equal("using Game.Engine;\nclass A : Component { object M() { return GetComponent<Light>(); } }", imported.Contents);
            Assert.Equal("class B : Game.Engine.Component { object M() { return this.GetComponent<Game.Engine.Light>(); } }", notImported.Contents);
            Assert.True(updater.RequiresMorePasses);
        }

        [Fact]
        public void MethodRetargeterPointsCallsAtTheTargetMethod()
        {
            config.MethodRetargets.Add(new ReplacementConfig<MemberReferenceSpec, MemberReferenceSpec>(Member("Game.Logger.Log"), Member("Game.Debug.Print")));

            // Window.Log has the same name but belongs to another type, so it stays.
            Assert.Equal("using Game;\nclass S { void M() { Debug.Print(\"hi\", 2); Debug.Print(\"a\", 1); Window.Log(\"w\", 0); } }",
                UpdateScript("using Game;\nclass S { void M() { Logger.Log(\"hi\", 2); Game.Logger.Log(\"a\", 1); Window.Log(\"w\", 0); } }"));
        }

        [Fact]
        public void MemberReferenceReplacerRenamesReferencesAtTheirPlaceInCrLfText()
        {
            config.MemberReferencesToReplace.Add(new ReplacementConfig<MemberReferenceSpec, string>(Member("Game.Screen.lockCursor"), "cursorLocked"));

            // CRLF line endings check that line and column positions still map to the right
            // offsets. Window.lockCursor stays unchanged.
            Assert.Equal("using Game;\r\nclass S\r\n{\r\n    void M() { Screen.cursorLocked = true; }\r\n    bool b = Screen.cursorLocked || Window.lockCursor;\r\n}",
                UpdateScript("using Game;\r\nclass S\r\n{\r\n    void M() { Screen.lockCursor = true; }\r\n    bool b = Screen.lockCursor || Window.lockCursor;\r\n}"));
        }

        [Fact]
        public void TypeReferenceReplacerReplacesWrittenReferencesToTheType()
        {
            config.TypesToReplace.Add(new ReplacementConfig<TypeReferenceSpec, TypeReferenceSpec>(Type("Game.GUIText"), Type("Game.UI.Text")));

            // Other.GUIText is a different type and stays. The GUIText written in a field, in a
            // new expression and in a static member access are all replaced, qualified because
            // Game.UI is not imported.
            Assert.Equal("using Game;\nclass S { Game.UI.Text t; Other.GUIText o; void M() { var v = new Game.UI.Text(); var n = Game.UI.Text.Count; } }",
                UpdateScript("using Game;\nclass S { GUIText t; Other.GUIText o; void M() { var v = new GUIText(); var n = Game.GUIText.Count; } }"));
        }

        [Fact]
        public void StringBasedCallsWithALiteralBecomeGeneric()
        {
            config.StringBasedMethodsToReplace.Add(Member("Game.Engine.Component.AddComponent"));

            // go.AddComponent(n) passes a variable rather than a literal, so it stays.
            Assert.Equal("using Game.Engine;\nclass S : Component { void M(Component go, string n) { go.AddComponent<Light>(); AddComponent<Body>(); go.AddComponent(n); } }",
                UpdateScript("using Game.Engine;\nclass S : Component { void M(Component go, string n) { go.AddComponent(\"Light\"); AddComponent(\"Body\"); go.AddComponent(n); } }"));
        }

        [Fact]
        public void MemberReferenceRemoverRemovesStatementsThatOnlyCallOrAssign()
        {
            config.MemberReferencesToRemove.Add(Member("Game.Api.ResetLegacy"));
            config.MemberReferencesToRemove.Add(Member("Game.Engine.Body.useConeFriction"));

            // Each removed statement leaves the spaces around it, hence three spaces before var.
            // The read of useConeFriction stays.
            Assert.Equal("class S { void M(Game.Engine.Body body) { int i = 0;   var f = body.useConeFriction; } }",
                UpdateScript("class S { void M(Game.Engine.Body body) { int i = 0; Game.Api.ResetLegacy(); body.useConeFriction = true; var f = body.useConeFriction; } }"));
        }

        [Fact]
        public void MethodSignatureChangerReordersDropsAndSkipsArguments()
        {
            // Move(1, "a") becomes Move("a", 1). Fade's order keeps argument 0 and skips index 2,
            // which a two-argument call lacks.
            config.MethodSignatureChanges.Add(new MethodSignatureChangeConfig(Member("Game.Api.Move"), 1, 0));
            config.MethodSignatureChanges.Add(new MethodSignatureChangeConfig(Member("Game.Api.Fade"), 0, 2));

            Assert.Equal("class S { void M() { Game.Api.Move(\"a\", 1); Game.Api.Move(\"b\", 2); Game.Api.Fade(1f); } }",
                UpdateScript("class S { void M() { Game.Api.Move(1, \"a\"); Game.Api.Move(2, \"b\"); Game.Api.Fade(1f, true); } }"));
        }
    }
}
