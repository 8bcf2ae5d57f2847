// Stand-in for the host platform's UI foundation (SDM.UI.Foundation.*), which no registry serves,
// with the host's localization service. Only the members that the plug-in, the example and the
// tests call.
using System.ComponentModel;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Prism.Events;
using SDM.Core.Abstractions;

namespace SDM.UI.Foundation
{
    /// <summary>The host's base for views that follow its theme.</summary>
    public class ThemedUserControl : System.Windows.Controls.UserControl
    {
    }
}

namespace SDM.UI.Foundation.Localization
{
    public interface ILocalizationService
    {
        /// <summary>Adds the string resources of an assembly for the keys under the prefix.</summary>
        void RegisterResourceProviders(string prefix, Assembly assembly);
    }

    /// <summary>The host's localization: looks a key up in the resources registered for its prefix.</summary>
    public sealed class LocalizationService : ILocalizationService
    {
        private readonly List<(string Prefix, ResourceManager Resources)> _providers = new();

        public void RegisterResourceProviders(string prefix, Assembly assembly)
        {
            foreach (string name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".resources", StringComparison.Ordinal)))
            {
                lock (_providers)
                {
                    _providers.Add((prefix, new ResourceManager(name[..^".resources".Length], assembly)));
                }
            }
        }

        public string? Find(string key)
        {
            lock (_providers)
            {
                return _providers
                    .Where(p => key.StartsWith(p.Prefix + ".", StringComparison.Ordinal))
                    .Select(p => p.Resources.GetString(key))
                    .FirstOrDefault(text => text is not null);
            }
        }
    }

    public static class Loc
    {
        /// <summary>The host's localization service; set by the host at start.</summary>
        public static LocalizationService? Current { get; set; }

        public static string T(string key, string fallback) => Current?.Find(key) ?? fallback;
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A toast that the host shows for a moment.</summary>
    public sealed record ToastMessage(string Text);

    public static class AsyncUi
    {
        /// <summary>Runs work that nobody awaits; a failure is written to the error output with its name.</summary>
        public static async void FireAndForget(Func<Task> work, string name)
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{name}: {ex.Message}");
            }
        }
    }

    public abstract class SettingsEditorViewModelBase : ObservableObject
    {
        private string _statusText = string.Empty;

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Runs the save; shows the success text and publishes the toast, or shows the failure text
        /// and logs the failure.
        /// </summary>
        protected Task RunSaveAsync(
            Action save,
            Func<string> successText,
            Func<Exception, string> failureText,
            IEventAggregator? toastBus,
            ILogService? logger,
            Func<string>? toastAction = null)
        {
            try
            {
                save();
                StatusText = successText();
                if (toastAction is not null)
                    toastBus?.GetEvent<PubSubEvent<ToastMessage>>().Publish(new ToastMessage(toastAction()));
            }
            catch (Exception ex)
            {
                StatusText = failureText(ex);
                logger?.Error(StatusText, ex);
            }

            return Task.CompletedTask;
        }
    }
}
