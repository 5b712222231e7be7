/*
 * Wraps a GameData for binding on a game card. The id, name, icon and coverImage properties read
 * straight through to the wrapped game and never raise change notifications. The three text
 * properties start as placeholder loading texts and raise PropertyChanged on every set, even when
 * the value is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SwotLauncher.Models;

namespace SwotLauncher
{
    public class GameCardViewModel : INotifyPropertyChanged
    {
        private GameData _game;
        private string _statusText;
        private string _onlinePlayersText;
        private string _actionText;

        public GameData Game => _game;
        /// <summary>
        /// These pass-throughs throw if the view model was built with a null game, because the
        /// constructor does not check its argument.
        /// </summary>
        public string id => _game.id;
        public string name => _game.name;
        public string icon => _game.icon;
        public string coverImage => _game.coverImage;

        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }
        public string OnlinePlayersText { get => _onlinePlayersText; set { _onlinePlayersText = value; OnPropertyChanged(); } }
        public string ActionText { get => _actionText; set { _actionText = value; OnPropertyChanged(); } }

        public GameCardViewModel(GameData game)
        {
            _game = game;
            StatusText = "Stato: Caricamento...";
            OnlinePlayersText = "-- Giocatori";
            ActionText = "CARICO...";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
