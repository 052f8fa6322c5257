/*
 * Makes XAML text follow language switches at runtime. A single source object listens for language
 * changes and raises notifications for both its indexer and its Language property, so every
 * binding that targets it re-reads its value. The Text extension binds to the indexer by key. The
 * Bilingual extension binds to Language and uses a private converter to pick between two literals.
 * TranslationConverter translates string values only when the binding re-evaluates.
 */
using PelbeTor.Core;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;

namespace PelbeTor.App.Infrastructure;

/// <summary>Raises one notification for all runtime-localized text instead of waiting for process restart.</summary>
public sealed class TranslationSource : INotifyPropertyChanged
{
    public static TranslationSource Instance { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The singleton subscribes once, when it is first created, and stays subscribed for the life
    /// of the process.
    /// </summary>
    private TranslationSource() => UiText.LanguageChanged += (_, _) =>
    {
        // Binding.IndexerName refreshes every indexer binding at once, whatever its key.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        // This notification drives the Bilingual bindings, which watch Language rather than the
        // indexer.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
    };
    public string Language => UiText.Language;
    public string this[string key] => UiText.Get(key);
}

/// <summary>Compact call-site syntax suitable for XAML attributes: {r:Bilingual Es='Guardar', En='Save'}.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class BilingualExtension : MarkupExtension
{
    public string Es { get; set; } = "";
    public string En { get; set; } = "";
    /// <summary>
    /// The binding is one-way, so the chosen literal is re-evaluated on each language change and
    /// never written back.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(TranslationSource.Language)) { Source = TranslationSource.Instance, Converter = new BilingualConverter(Es, En), Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
    private sealed class BilingualConverter(string es, string en) : IValueConverter
    {
        /// <summary>
        /// Only "es" selects the Spanish text. Any other value, including null, shows English.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value as string == "es" ? es : en;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}

/// <summary>Key-based text extension: {r:Text app.save} resolves the active language.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TextExtension : MarkupExtension
{
    public TextExtension() { }
    public TextExtension(string key) => Key = key;
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";
    /// <summary>
    /// The path "[key]" binds the indexer. For example, "[app.save]" calls the indexer with the key
    /// app.save.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = TranslationSource.Instance, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}

/// <summary>Localizes literals already stored in view models without retranslating their source data.</summary>
public sealed class TranslationConverter : IValueConverter
{
    /// <summary>
    /// Strings are translated when the binding evaluates. Values that are not strings pass through
    /// unchanged.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is string text ? UiText.T(text) : value;
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
