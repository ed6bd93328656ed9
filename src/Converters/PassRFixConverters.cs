/*
 * WPF value converters for XAML bindings: one negates a boolean, one turns a SortierReihenfolge
 * value into its German sort label, and one colours the Vorlagetermin timeline bar by date. Two of
 * them only convert one way.
 */
using DokuSuche.Services;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DokuSuche.Converters
{
    public class InvertBoolConverter : IValueConverter
    {
        /// <summary>
        /// Both directions negate the value. Null or any non-bool value gives false, so a missing
        /// value never reads as true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b ? !b : false;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b ? !b : false;
    }

    /// <summary>
    /// Konvertiert SortierReihenfolge-Enum in lesbaren Text fuer das ComboBox-Label
    /// </summary>
    public class SortierModusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SortierReihenfolge reihenfolge)
            {
                // Any unlisted enum value, and any non-enum value (see below), falls back to the
                // label for GeaendertAbsteigend.
                return reihenfolge switch
                {
                    SortierReihenfolge.NameAufsteigend    => "Name (A → Z)",
                    SortierReihenfolge.NameAbsteigend     => "Name (Z → A)",
                    SortierReihenfolge.ErstelltAufsteigend => "Erstellt (alt → neu)",
                    SortierReihenfolge.ErstelltAbsteigend  => "Erstellt (neu → alt)",
                    SortierReihenfolge.GeaendertAufsteigend => "Geändert (alt → neu)",
                    SortierReihenfolge.GeaendertAbsteigend  => "Geändert (neu → alt)",
                    SortierReihenfolge.VorlageAufsteigend => "Vorlage (früh → spät)",
                    SortierReihenfolge.VorlageAbsteigend  => "Vorlage (spät → früh)",
                    _                                     => "Geändert (neu → alt)",
                };
            }
            return "Geändert (neu → alt)";
        }

        /// <summary>
        /// Throws, so bindings to this converter must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Liefert den Balken-Hintergrund für die Vorlagetermin-Zeitleiste.</summary>
    public class VorlageterminFarbeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DateTime t) return System.Windows.Media.Brushes.Transparent;
            var heute = DateTime.Today;
            // Only the dates are compared, so a date of today or earlier gives red and tomorrow
            // gives blue. A null or non-DateTime value gives a transparent bar.
            if (t.Date <= heute)
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47));   // rot = Termin/erledigt
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(25, 118, 210));      // blau = kommend
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
