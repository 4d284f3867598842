/*
 * Tests ComponentPlan with a fake IComponentActions that logs each package id it is given and
 * throws whatever Outcome returns for that package. Select must turn flags into packages in
 * SetupPackages order. Run must return each failed display name once, stop on cancellation, and
 * skip vc14 once vc2010 has failed before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class ComponentPlanTests {
    private sealed class Actions : IComponentActions {
        internal readonly List<string> Installed = new List<string>();
        internal Func<ComponentPackage, Exception> Outcome = delegate { return null; };
        public void Install(ComponentPackage package) { Installed.Add(package.Id); Exception error = Outcome(package); if (error != null) throw error; }
    }

    private static ComponentPackage Package(string id) { return SetupPackages.All.First(p => p.Id == id); }

    [Fact]
    public void SelectKeepsThePackageOrderAndRefusesOtherArguments() {
        // Argument order does not matter; the result follows SetupPackages.All, and --vcredist
        // alone yields both Visual C++ packages.
        Assert.Equal(new[] { "directx", "vc2010", "vc14" }, ComponentPlan.Select(new[] { "--vcredist", "--directx" }).Select(p => p.Id));
        Assert.Equal(new[] { "vc2010", "vc14" }, ComponentPlan.Select(new[] { "--vcredist" }).Select(p => p.Id));
        // No flags, a repeated flag or an unknown flag must each throw ArgumentException.
        foreach (string[] args in new[] { new string[0], new[] { "--directx", "--directx" }, new[] { "--directx", "--other" } })
            Assert.Throws<ArgumentException>(() => ComponentPlan.Select(args));
    }

    [Fact]
    public void FailedVc2010SkipsVc14AndEachNameIsListedOnce() {
        var actions = new Actions { Outcome = delegate { return new System.IO.IOException(); } };
        Assert.Equal(new[] { "DirectX", "Visual C++" }, ComponentPlan.Run(SetupPackages.All.ToList(), actions, () => false));
        Assert.Equal(new[] { "directx", "vc2010" }, actions.Installed);

        actions.Installed.Clear();
        // With vc14 first, both are attempted, since the skip follows only an earlier vc2010
        // failure; their shared name is still listed once.
        Assert.Equal(new[] { "Visual C++" }, ComponentPlan.Run(new List<ComponentPackage> { Package("vc14"), Package("vc2010") }, actions, () => false));
        Assert.Equal(new[] { "vc14", "vc2010" }, actions.Installed);
    }

    [Fact]
    public void CancelStopsTheLoop() {
        var actions = new Actions { Outcome = p => p.Id == "directx" ? new OperationCanceledException() : null };
        Assert.Empty(ComponentPlan.Run(SetupPackages.All.ToList(), actions, () => false));
        Assert.Equal(new[] { "directx" }, actions.Installed);

        actions.Installed.Clear();
        // When the cancel check returns true from the start, Run installs nothing and reports no
        // failures.
        Assert.Empty(ComponentPlan.Run(SetupPackages.All.ToList(), actions, () => true));
        Assert.Empty(actions.Installed);
    }
}
