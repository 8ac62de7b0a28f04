// Example: a fingertip moves onto a friend's disk on a VR panel, rests there, then pulls away.
// VrMath projects the tip onto the panel, PokeDetector reports when recording begins and ends.
using System.Numerics;
using OvrPager.Client.Ui;
using OvrPager.Client.Vr;
using OvrPager.Core;

// A 0.4 m x 0.3 m panel, 1 m in front of the user, turned to face them.
var panel = VrMath.OffsetTransform(new Vector3(0f, 1.2f, -1f), 0f, 0f, 0f);
var friend = new ContactView { Contact = new Contact { Name = "Sam" } };
var regions = new[] { new HitRegion(HitRegion.Kind.Contact, friend, 0.4f, 0.4f, 0.2f, 0.2f) };
var poke = new PokeDetector();

// The tip comes in from 15 cm, stays on the disk's centre (u = v = 0.5) for a while, and leaves.
double[] depths = [0.15, 0.10, 0.06, 0.03, 0.01, 0.0, 0.0, 0.0, 0.0, 0.02, 0.05, 0.12];
for (int frame = 0; frame < depths.Length; frame++)
{
    double now = frame * 0.05;
    var tip = Vector3.Transform(new Vector3(0f, 0f, (float)depths[frame]), panel);
    var (u, v, depth) = VrMath.ProjectToPanel(tip, panel, 0.4f, 0.3f);
    var result = poke.Evaluate(regions, true, u, v, depth, now);
    Console.Write($"t={now:0.00}s  u={u:0.00} v={v:0.00} depth={depth * 100:0.0}cm");
    if (result.BeginRecord is { } begin) Console.Write($"  -> begin recording to {begin.Contact.Name}");
    if (result.EndRecord is { } end) Console.Write($"  -> end recording, send to {end.Contact.Name}");
    Console.WriteLine();
}
