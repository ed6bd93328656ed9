/*
 * Holds the display data for one file or folder entry in a list. Only IstAktuell and
 * SchriftGewicht raise PropertyChanged, so bound views pick up later changes to just those two;
 * the other properties must be set before binding.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace DokuSuche.Views
{
    public class DateiEintrag : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public string VollPfad { get; set; } = "";
        public string Datum { get; set; } = "";
        public bool IstOrdner { get; set; }
        public ImageSource Icon { get; set; }
        private bool _istAktuell;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IstAktuell { get => _istAktuell; set { _istAktuell = value; OnPropertyChanged("IstAktuell"); } }
        private FontWeight _schriftGewicht = FontWeights.Normal;
        public FontWeight SchriftGewicht { get => _schriftGewicht; set { _schriftGewicht = value; OnPropertyChanged("SchriftGewicht"); } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
