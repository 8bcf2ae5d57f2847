/*
 * Editable row for one state's lamp and buzzer behavior. It copies a SignalStateBehaviorModel into
 * change-notifying properties and rebuilds a model with ToModel. A row with a State is a system
 * row whose name and Id derive from that state. A row with a null State is custom, keeps its
 * stored name and id, and is the only kind that can be deleted. The test and delete commands hand
 * the row back to the owner's callbacks.
 */
using System;
using System.Windows.Input;
using Plugin.Component.SignalTower.Models;
using Plugin.Component.SignalTower.Services;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Component.SignalTower.ViewModels
{
    public sealed class SignalStateBehaviorItemViewModel : ObservableObject
    {
        /// <summary>
        /// Fixed at construction, so a row never switches between system and custom.
        /// </summary>
        private readonly SignalTowerState? _state;
        private readonly string _id;
        private readonly string _name;
        private SignalBehaviorMode _red;
        private SignalBehaviorMode _yellow;
        private SignalBehaviorMode _green;
        private SignalBehaviorMode _blue;
        private BuzzerBehaviorMode _buzzer;

        public SignalStateBehaviorItemViewModel(SignalStateBehaviorModel model, Action<SignalStateBehaviorItemViewModel>? onTest = null, Action<SignalStateBehaviorItemViewModel>? onDelete = null)
        {
            _state = model.State;
            _id = model.Id;
            _name = model.Name;
            _red = model.Red;
            _yellow = model.Yellow;
            _green = model.Green;
            _blue = model.Blue;
            _buzzer = model.Buzzer;
            // Each command is enabled only when its callback was supplied; delete also requires a
            // custom row.
            TestCommand = new RelayCommand(_ => onTest?.Invoke(this), _ => onTest != null);
            DeleteCommand = new RelayCommand(_ => onDelete?.Invoke(this), _ => IsCustom && onDelete != null);
        }

        public SignalTowerState? State
        {
            get => _state;
        }

        public bool IsCustom
        {
            get => State == null;
        }

        public string DisplayName
        {
            // System rows use the same localization key pattern as SignalStateMapper.StateText,
            // but fall back to the enum name instead of its texts.
            get => State is { } state ? Loc.T($"SignalTower.State.{state}", state.ToString()) : _name;
        }

        public SignalBehaviorMode Red
        {
            get => _red;
            set => SetProperty(ref _red, value);
        }

        public SignalBehaviorMode Yellow
        {
            get => _yellow;
            set => SetProperty(ref _yellow, value);
        }

        public SignalBehaviorMode Green
        {
            get => _green;
            set => SetProperty(ref _green, value);
        }

        public SignalBehaviorMode Blue
        {
            get => _blue;
            set => SetProperty(ref _blue, value);
        }

        public BuzzerBehaviorMode Buzzer
        {
            get => _buzzer;
            set => SetProperty(ref _buzzer, value);
        }

        public ICommand TestCommand { get; }

        public ICommand DeleteCommand { get; }

        /// <summary>
        /// Uses the Id property, so a system row gets its regenerated system id rather than the id
        /// it was loaded with. The stored name is written back for both kinds of row.
        /// </summary>
        public SignalStateBehaviorModel ToModel() => new()
        {
            Id = Id,
            Name = _name,
            State = State,
            Red = Red,
            Yellow = Yellow,
            Green = Green,
            Blue = Blue,
            Buzzer = Buzzer
        };

        public string Id
        {
            // A system row's id is recomputed from its state, and the stored _id is used only by
            // custom rows.
            get => State is { } state ? SignalTowerSettingsService.GetSystemBehaviorId(state) : _id;
        }
    }
}
