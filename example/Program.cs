/*
 * Builds two rewrite rules, runs the C# updater over a small API file and a script that uses it,
 * and prints each returned file under a header line with its name. The rules name types and
 * members by namespace and name only.
 */
using System;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;

// Two rules: the type Game.Old.Timer moved to Game.Timers, and the property shortcut
// Component.light became GetComponent<Light>().
var config = new ConfigurationProvider();
config.MoveToNamespace.Add(new MoveToNamespaceConfig(new TypeReferenceSpec("Game.Old", "Timer"), "Game.Timers"));
config.PropertiesToReplace.Add(new PropertyReplacementConfig(
    new MemberReferenceSpec(new TypeReferenceSpec("Game", "Component"), "light"), "Light"));

var api = new SourceFile("Api.cs", @"namespace Game
{
    public class Component
    {
        [System.Obsolete] public Light light { get { return GetComponent<Light>(); } }
        public T GetComponent<T>() { return default(T); }
    }
    public class Light : Component { public bool enabled; }
}
namespace Game.Timers { public class Timer { } }
");
var script = new SourceFile("Player.cs", @"using Game;
using Game.Old;

class Player : Component
{
    Timer timer = new Timer();

    void Start() { light.enabled = false; }
}
");

// The compilation gets the core library's assembly as its only reference, which is enough for the
// API file's System.Obsolete attribute to bind.
var parameters = new UpdaterParameters { References = new[] { typeof(object).Assembly.Location } };
// Api.cs is passed with the script so the rules' types and members resolve when the script is
// compiled.
foreach (var file in new CSharpUpdater.CSharpUpdater(config).Update(new[] { api, script }, parameters))
    Console.WriteLine($"// {file.FileName}\n{file.Contents}");
