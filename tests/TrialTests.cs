/*
 * Walks RendererCache through staging, trial, confirmation, cancellation and rollback. A new
 * instance on the same root stands for a fresh start that reads what earlier instances left on
 * disk, so assertions on Folder after each new instance show what survives a restart.
 */
namespace ValnoRex.Screensaver.Tests;

public class TrialTests
{
    static readonly string First = new('1', 64), Second = new('2', 64), Third = new('3', 64);

    [Fact]
    public void StagedRendererIsTriedPromotedAndRolledBack()
    {
        var root = Renderers.Folder();
        // Builds a cache on the shared root with the shipped player as bundle, then begins a
        // trial.
        RendererCache Start() { var cache = new RendererCache(root, Renderers.Player); cache.BeginTrial(); return cache; }
        Renderers.Stage(new RendererCache(root, Renderers.Player), First);
        var cache = Start();
        Assert.Equal(Path.Combine(root, First), cache.Folder);
        // First is confirmed before the trial is cancelled, so the next start still gives First.
        cache.Confirm(); cache.CancelTrial();
        cache = Start();
        Assert.Equal(Path.Combine(root, First), cache.Folder);
        Renderers.Stage(cache, Second);
        cache = Start();
        Assert.Equal(Path.Combine(root, Second), cache.Folder);
        // Rollback during the Second trial returns true and falls back to the confirmed First.
        Assert.True(cache.Rollback());
        Assert.Equal(Path.Combine(root, First), cache.Folder);
        cache.CancelTrial();
        Assert.Equal(Path.Combine(root, First), Start().Folder);
    }

    [Fact]
    public void NextStartRejectsDeadTrialsKeepsCancelledOnesAndDropsBrokenOrOutdatedState()
    {
        var root = Renderers.Folder(); var bundle = Renderers.Copy(new string('b', 64));
        var cache = new RendererCache(root, bundle);
        Renderers.Stage(cache, First); cache.BeginTrial(); cache.Confirm();
        Renderers.Stage(cache, Second); cache.BeginTrial();
        // Second's trial was begun but never confirmed or cancelled, so the next start is expected
        // to drop it: nothing staged, and First stays current.
        cache = new RendererCache(root, bundle);
        Assert.False(cache.HasStaged);
        Assert.Equal(Path.Combine(root, First), cache.Folder);

        // A cancelled trial stays staged, so on the next start BeginTrial returns true and Third
        // is tried again.
        Renderers.Stage(cache, Third); cache.BeginTrial(); cache.CancelTrial();
        cache = new RendererCache(root, bundle);
        Assert.True(cache.BeginTrial());
        Assert.Equal(Path.Combine(root, Third), cache.Folder);
        cache.Confirm();

        // With app.js gone from the confirmed Third, a start is expected to fall back to First.
        File.Delete(Path.Combine(root, Third, "app.js"));
        Assert.Equal(Path.Combine(root, First), new RendererCache(root, bundle).Folder);

        // Changing the bundle's version is expected to drop stored state and fall back to the
        // bundle itself.
        File.WriteAllText(Path.Combine(bundle, "renderer-version.txt"), new string('c', 64));
        Assert.Equal(bundle, new RendererCache(root, bundle).Folder);
    }
}
