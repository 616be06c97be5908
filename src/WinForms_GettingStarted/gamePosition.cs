/*
 * Gives the shapes Newtonsoft.Json fills from the key-coordinate JSON. Each single button holds
 * one position. The list-typed buttons accept either one object or an array through
 * SingleOrArrayConverter. Nullable option fields stay null when their key is missing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// 遊戲按鍵座標（SendGameCode 的 keyPosition JSON）。多點欄位可給單一座標或座標陣列。
    /// </summary>
    public class gamePosition
    {
        public position startgame { get; set; }
        public position menu { get; set; }
        public position up { get; set; }
        public position down { get; set; }
        public position close { get; set; }
        public position baccLobby { get; set; }
        public position continueClick { get; set; }
        public position playClick { get; set; }

        /// <summary>
        /// E.g. {"x":1,"y":2} yields a list of one position, and an array of two objects yields a
        /// list of two.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> autospin { get; set; }
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> closeautospin { get; set; }
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> space { get; set; }
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> banker { get; set; }
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> player { get; set; }
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> tie { get; set; }
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> bankerPair { get; set; }
        [JsonConverter(typeof(SingleOrArrayConverter<position>))]
        public List<position> playerPair { get; set; }

        /// <summary>
        /// Nullable so that a missing key (null) can be told apart from an explicit 0.
        /// </summary>
        public int? closeautospindelay { get; set; }
        public int? noNeedAutoSpinKeyUp { get; set; }
        public int? longClickAutoSpin { get; set; }
        public int? cantKeyEvent { get; set; }
        /// <summary>
        /// Not nullable, so a missing key leaves it at 0.
        /// </summary>
        public int useMobileType { get; set; }
    }

    public class position
    {
        public int x { get; set; }
        public int y { get; set; }
        /// <summary>
        /// Null when the JSON gives no delay for this point.
        /// </summary>
        public int? delay { get; set; }
    }
}
