/*
 * Backs the signal tower settings page. It holds the slow and fast blink intervals as editable
 * text, plus one row per state behavior pairing light and buzzer modes. Load runs from both the
 * constructor and the reload command; it takes a working copy from
 * SignalTowerSettingsService.BeginEdit and rebuilds the rows. Rows can be tested live on the part
 * held by SignalTowerPartHost, and custom rows without a state can be added and removed. Saving
 * parses the interval texts, so an invalid interval throws inside the save action and nothing
 * reaches Save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Component.SignalTower.Models;
using Plugin.Component.SignalTower.Services;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Component.SignalTower.ViewModels
{
    [Singleton]
    public sealed class SignalTowerSettingsViewModel : SettingsEditorViewModelBase
    {
        /// <summary>
        /// Each row test drives the tower for 3000 ms, which is three seconds.
        /// </summary>
        private const int TEST_DURATION_MS = 3000;

        private readonly SignalTowerSettingsService _settingsService;
        private readonly SignalTowerPartHost _partHost;
        private readonly ILogService _logger;
        private readonly IEventAggregator _toastService;
        private string _newBehaviorName = string.Empty;
        /// <summary>
        /// The fields start from the service defaults so they hold numbers until Load, called at
        /// the end of the constructor, overwrites them with stored values.
        /// </summary>
        private string _slowBlinkIntervalText = SignalTowerSettingsService.DefaultSlowBlinkIntervalMs.ToString();
        private string _fastBlinkIntervalText = SignalTowerSettingsService.DefaultFastBlinkIntervalMs.ToString();

        public SignalTowerSettingsViewModel(
            SignalTowerSettingsService settingsService,
            SignalTowerPartHost partHost,
            ILogService logger,
            IEventAggregator? toastService = null)
        {
            _settingsService = settingsService;
            _partHost = partHost;
            _logger = logger;
            _toastService = toastService!;

            SignalStateBehaviors = new ObservableCollection<SignalStateBehaviorItemViewModel>();
            // Lights offer every value of SignalBehaviorMode, while the buzzer offers only the
            // fixed list of four modes below.
            LightBehaviorModes = Enum.GetValues(typeof(SignalBehaviorMode)).Cast<SignalBehaviorMode>().ToArray();
            BuzzerBehaviorModes = new[]
            {
                BuzzerBehaviorMode.Off,
                BuzzerBehaviorMode.SlowBeep,
                BuzzerBehaviorMode.FastBeep,
                BuzzerBehaviorMode.Continuous,
            };

            SaveCommand = new RelayCommand(async _ => await SaveAsync());
            ReloadCommand = new RelayCommand(_ => Load());
            // Adding is enabled only while NewBehaviorName holds non-whitespace text; the
            // NewBehaviorName setter raises CanExecuteChanged so the button follows typing.
            AddCustomBehaviorCommand = new RelayCommand(_ => AddCustomBehavior(), _ => CanAddCustomBehavior());

            Load();
        }

        public ObservableCollection<SignalStateBehaviorItemViewModel> SignalStateBehaviors { get; }

        public IReadOnlyList<SignalBehaviorMode> LightBehaviorModes { get; }

        public IReadOnlyList<BuzzerBehaviorMode> BuzzerBehaviorModes { get; }

        public ICommand SaveCommand { get; }

        public ICommand ReloadCommand { get; }

        public ICommand AddCustomBehaviorCommand { get; }

        public string NewBehaviorName
        {
            get => _newBehaviorName;
            set
            {
                if (SetProperty(ref _newBehaviorName, value))
                {
                    (AddCustomBehaviorCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string SlowBlinkIntervalText
        {
            get => _slowBlinkIntervalText;
            set => SetProperty(ref _slowBlinkIntervalText, value);
        }

        public string FastBlinkIntervalText
        {
            get => _fastBlinkIntervalText;
            set => SetProperty(ref _fastBlinkIntervalText, value);
        }

        /// <summary>
        /// StatusMessage is a privately set alias for the base class's StatusText, so every status
        /// written here lands in the same property.
        /// </summary>
        public string StatusMessage
        {
            get => StatusText;
            private set => StatusText = value;
        }

        /// <summary>
        /// Throws away unsaved edits: the interval texts and rows are replaced with whatever
        /// BeginEdit returns.
        /// </summary>
        public void Load()
        {
            var settings = _settingsService.BeginEdit();
            SlowBlinkIntervalText = settings.SlowBlinkIntervalMs.ToString();
            FastBlinkIntervalText = settings.FastBlinkIntervalMs.ToString();
            FillBehaviors(settings.StateBehaviors);
            StatusMessage = Loc.T("SignalTower.Status.Loaded", "已加载信号塔设置。");
        }

        /// <summary>
        /// BuildSettings runs inside the action given to RunSaveAsync, so a bad interval throws
        /// there, before Save is reached. The failure formatter appends the exception's message to
        /// the localized prefix.
        /// </summary>
        private Task SaveAsync()
        {
            return RunSaveAsync(
                () => _settingsService.Save(BuildSettings()),
                () => "信号塔设置已保存，重启后生效。",
                ex => string.Format(Loc.T("SignalTower.Status.SaveFailedFormat", "保存失败: {0}"), ex.Message),
                _toastService,
                _logger,
                toastAction: () => "信号塔设置已保存");
        }

        /// <summary>
        /// State-bound rows come first, ordered by state, and rows with a null State follow ordered
        /// by name. For example, custom rows "B" and "A" come after all state rows, as "A" then
        /// "B". Each row gets a callback that starts TestRowAsync fire-and-forget, plus the shared
        /// remove handler.
        /// </summary>
        private void FillBehaviors(IReadOnlyList<SignalStateBehaviorModel> behaviors)
        {
            SignalStateBehaviors.Clear();
            foreach (var behavior in behaviors
                .OrderBy(x => x.State.HasValue ? 0 : 1)
                .ThenBy(x => x.State)
                .ThenBy(x => x.Name))
            {
                SignalStateBehaviors.Add(new SignalStateBehaviorItemViewModel(
                    behavior,
                    item => AsyncUi.FireAndForget(() => TestRowAsync(item), "SignalTower.TestRow"),
                    RemoveCustomBehavior));
            }
        }

        private bool CanAddCustomBehavior() => !string.IsNullOrWhiteSpace(NewBehaviorName);

        /// <summary>
        /// The name is trimmed and compared case-insensitively with every row's DisplayName. So "
        /// alarm " is rejected when "Alarm" exists, and the typed text is left in the box.
        /// </summary>
        private void AddCustomBehavior()
        {
            var name = NewBehaviorName.Trim();
            if (SignalStateBehaviors.Any(item => string.Equals(item.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
            {
                StatusMessage = $"信号塔状态 [{name}] 已存在。";
                return;
            }

            SignalStateBehaviors.Add(new SignalStateBehaviorItemViewModel(
                new SignalStateBehaviorModel
                {
                    Id = $"custom:{Guid.NewGuid():N}",
                    Name = name,
                    State = null,
                },
                item => AsyncUi.FireAndForget(() => TestRowAsync(item), "SignalTower.TestRow"),
                RemoveCustomBehavior));
            // Clearing the name also disables the add command, through the NewBehaviorName setter,
            // until a new name is typed.
            NewBehaviorName = string.Empty;
        }

        /// <summary>
        /// A row whose IsCustom is false stays in the list, so the callback does nothing for it.
        /// </summary>
        private void RemoveCustomBehavior(SignalStateBehaviorItemViewModel item)
        {
            if (item.IsCustom)
            {
                SignalStateBehaviors.Remove(item);
            }
        }

        /// <summary>
        /// Tests the row's current edited values, through ToModel, rather than the saved settings.
        /// With no current part it only sets a status message. Errors are shown and logged instead
        /// of thrown, because callers start this fire-and-forget.
        /// </summary>
        private async Task TestRowAsync(SignalStateBehaviorItemViewModel item)
        {
            try
            {
                var tower = _partHost.CurrentPart;
                if (tower == null)
                {
                    StatusMessage = Loc.T("SignalTower.Status.NoTower", "设备部件树上没有信号塔部件：请在机型 Parts 声明中声明 SignalTower 部件并完成硬件绑定。");
                    return;
                }

                StatusMessage = string.Format(Loc.T("SignalTower.Status.TestingFormat", "正在测试 [{0}] 状态行为..."), item.DisplayName);
                await tower.TestBehaviorAsync(item.ToModel(), TEST_DURATION_MS);
                StatusMessage = string.Format(Loc.T("SignalTower.Status.TestDoneFormat", "已完成 [{0}] 状态行为测试。"), item.DisplayName);
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(Loc.T("SignalTower.Status.TestFailedFormat", "测试失败: {0}"), ex.Message);
                _logger.Error($"信号塔状态行为测试失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The whole behavior list is rebuilt from the rows in their display order.
        /// </summary>
        private SignalTowerSettingsModel BuildSettings()
        {
            return new SignalTowerSettingsModel
            {
                SlowBlinkIntervalMs = ParseBlinkInterval(SlowBlinkIntervalText, "慢闪间隔"),
                FastBlinkIntervalMs = ParseBlinkInterval(FastBlinkIntervalText, "快闪间隔"),
                StateBehaviors = SignalStateBehaviors.Select(x => x.ToModel()).ToList(),
            };
        }

        /// <summary>
        /// Accepts a trimmed integer at or above MinBlinkIntervalMs, so " 500 " parses as 500 when
        /// the minimum allows it. Null, empty, non-numeric, overflowing or smaller values throw,
        /// with the field name in the message.
        /// </summary>
        private static int ParseBlinkInterval(string text, string fieldName)
        {
            if (!int.TryParse(text?.Trim(), out var value) || value < SignalTowerSettingsService.MinBlinkIntervalMs)
            {
                throw new InvalidOperationException($"{fieldName}必须是大于或等于 {SignalTowerSettingsService.MinBlinkIntervalMs} 的整数（ms）。");
            }

            return value;
        }
    }
}
