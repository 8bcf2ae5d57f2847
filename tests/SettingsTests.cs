/*
 * Checks the settings service and the settings page against a copied machine file. The service
 * tests save an edit and read it back, look up behaviours and configured ports, and refuse invalid
 * settings or a file that lacks a blink interval. The page tests drive the view model's commands
 * the way a user would: editing, saving, reloading, adding, deleting and testing rows. Some also
 * check that a host loaded later from the same file reads what an earlier host saved.
 */
using Plugin.Component.SignalTower.Models;
using Plugin.Component.SignalTower.Services;
using Plugin.Component.SignalTower.ViewModels;
using SDM.Flow.Abstractions.Metadata;
using SDM.Machine.Configuration;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Component.SignalTower.Tests;

public class SettingsTests
{
    /// <summary>
    /// A custom row with a solid Red, shared by several tests; its id uses the custom prefix, not
    /// the system one.
    /// </summary>
    private static readonly SignalStateBehaviorModel Door = new() { Id = "custom:door", Name = "Door", Red = SignalBehaviorMode.Solid };

    [Fact]
    public void The_service_saves_an_edit_that_the_next_edit_reads_and_finds_behaviours_and_ports()
    {
        var service = PluginHost.Load().Container.Resolve<SignalTowerSettingsService>();
        var settings = service.BeginEdit();
        settings.FastBlinkIntervalMs = 100;
        settings.StateBehaviors = [.. settings.StateBehaviors, Door];

        service.Save(settings);

        var saved = service.BeginEdit();
        Assert.Equal(100, saved.FastBlinkIntervalMs);
        Assert.Equal(SignalBehaviorMode.Solid, saved.StateBehaviors.Single(b => b.Id == "custom:door").Red);
        Assert.Equal((1000, 300), service.LoadBlinkIntervals());
        // The lookup trims the id and ignores its case for the Manual row, but it does not find
        // the custom row saved above.
        Assert.Equal(SignalBehaviorMode.Solid, service.FindBehavior(" SYSTEM:manual ")!.Blue);
        Assert.Null(service.FindBehavior("custom:door"));
        // Tower.Buzzer counts as a configured resource and Tower.Horn does not.
        Assert.True(service.HasConfiguredResource("Tower.Buzzer"));
        Assert.False(service.HasConfiguredResource("Tower.Horn"));
    }

    [Theory]
    [InlineData("interval under 100")]
    [InlineData("blank id")]
    [InlineData("duplicate id ignoring case")]
    [InlineData("system id casing")]
    [InlineData("state missing")]
    [InlineData("custom without name")]
    public void The_service_refuses_to_save_invalid_settings(string fault)
    {
        var service = PluginHost.Load().Container.Resolve<SignalTowerSettingsService>();
        var settings = service.BeginEdit();
        var rows = settings.StateBehaviors.ToList();
        // Each case breaks one rule that Save enforces: intervals of at least 100, non-blank ids,
        // ids unique ignoring case, system ids in their exact casing, every system state present,
        // and a name on each custom row.
        switch (fault)
        {
            case "interval under 100": settings.SlowBlinkIntervalMs = 99; break;
            case "blank id": rows.Add(new SignalStateBehaviorModel { Id = " ", Name = "Blank" }); break;
            case "duplicate id ignoring case": rows.AddRange([Door, new SignalStateBehaviorModel { Id = "CUSTOM:DOOR", Name = "Gate" }]); break;
            case "system id casing": rows[0].Id = rows[0].Id.ToUpperInvariant(); break;
            // Removing the first row leaves one system state with no behaviour.
            case "state missing": rows.RemoveAt(0); break;
            case "custom without name": rows.Add(new SignalStateBehaviorModel { Id = "custom:nameless" }); break;
        }

        // The rows were edited on a copy, so the list has to be assigned back before Save sees the
        // change.
        settings.StateBehaviors = rows;

        Assert.Throws<InvalidDataException>(() => service.Save(settings));
    }

    [Fact]
    public void The_service_refuses_a_machine_file_without_blink_intervals()
    {
        string file = PluginHost.CopyMachineFile();
        // Removing the fast interval entry from the copied file makes the service's constructor
        // throw, before any edit is made.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"FastBlinkIntervalMs\": 300,", ""));
        var document = new JsonMachineDocument(file);

        Assert.Throws<InvalidDataException>(() => new SignalTowerSettingsService(document, document));
    }

    [Fact]
    public void The_behaviour_options_offer_every_active_behaviour_by_id()
    {
        string file = PluginHost.CopyMachineFile();
        // Both loads use the same file, so the second host reads what the first one saved.
        var service = PluginHost.Load(file).Container.Resolve<SignalTowerSettingsService>();
        var settings = service.BeginEdit();
        settings.StateBehaviors = [.. settings.StateBehaviors, Door];
        service.Save(settings);

        var options = PluginHost.Load(file).Container.Resolve<IParamOptionsProvider>().Provide(new ParamOptionsQuery());

        // There are eleven options: the ten rows a fresh load gives plus the saved Door row.
        Assert.Equal(11, options.Count);
        Assert.Equal("Running", options.Single(o => o.Value == "system:Running").Label);
        Assert.Equal("Door", options.Single(o => o.Value == "custom:door").Label);
    }

    [Fact]
    public async Task The_page_edits_saves_reloads_adds_deletes_and_tests_rows()
    {
        var host = PluginHost.Load();
        var toasts = host.Collect<ToastMessage>();
        var page = host.Container.Resolve<SignalTowerSettingsViewModel>();
        // Row 7 is the Manual behaviour, as the later test shows; testing it with no tower part
        // only sets a status text.
        page.SignalStateBehaviors[7].TestCommand.Execute(null);
        Assert.Contains("没有信号塔部件", page.StatusText);

        page.SignalStateBehaviors[0].Red = SignalBehaviorMode.FastBlink;
        // The interval and the name are trimmed on save, as the reload shows "500" and the name
        // "Door".
        page.SlowBlinkIntervalText = " 500 ";
        page.NewBehaviorName = " Door ";
        page.AddCustomBehaviorCommand.Execute(null);
        page.SaveCommand.Execute(null);
        // One save publishes exactly one toast.
        Assert.Single(toasts);

        page.ReloadCommand.Execute(null);
        Assert.Equal(SignalBehaviorMode.FastBlink, page.SignalStateBehaviors[0].Red);
        Assert.Equal("500", page.SlowBlinkIntervalText);
        var door = Assert.Single(page.SignalStateBehaviors, row => row.IsCustom);
        Assert.Equal("Door", door.DisplayName);
        door.DeleteCommand.Execute(null);
        // Deleting the only custom row leaves the ten rows a fresh load gives.
        Assert.Equal(10, page.SignalStateBehaviors.Count);

        host.AddTower();
        await host.StartAsync();
        // With a tower part attached and started, testing Manual lights Blue on the hardware and
        // names Manual in the status.
        page.SignalStateBehaviors[7].TestCommand.Execute(null);
        Assert.True(host.Lit("Blue"));
        Assert.Contains("Manual", page.StatusText);
    }

    [Fact]
    public void The_page_refuses_bad_intervals_and_duplicate_or_blank_names()
    {
        var page = PluginHost.Load().Container.Resolve<SignalTowerSettingsViewModel>();

        // A value below the minimum of 100 and a value that is not an integer are both refused
        // with the fast-interval text.
        foreach (string text in new[] { "99", "1.5" })
        {
            page.FastBlinkIntervalText = text;
            page.SaveCommand.Execute(null);
            Assert.Contains("快闪间隔", page.StatusText);
        }

        page.NewBehaviorName = "  ";
        // A blank name keeps the add command disabled.
        Assert.False(page.AddCustomBehaviorCommand.CanExecute(null));
        // " idle " is refused as a name that already exists, and the row count stays at ten.
        page.NewBehaviorName = " idle ";
        page.AddCustomBehaviorCommand.Execute(null);
        Assert.Contains("已存在", page.StatusText);
        Assert.Equal(10, page.SignalStateBehaviors.Count);
    }
}
