/*
 * Base for laid-out blocks that stores an integer position and size, serialized under lowercase
 * JSON names. The constructor subscribes to the object's own change notifications and forwards
 * changes of X, Y, Width or Height to the optional PropertyChangedAction callback. An owner can
 * therefore react to geometry edits without subscribing to PropertyChanged itself.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using System;
using System.ComponentModel;

namespace Brireria.Core.Program.Model.Data
{
    public class LayoutBase : ViewModelBase
    {
        /// <summary>
        /// 边框数据发生改变
        /// </summary>
        [JsonIgnore]
        public Action PropertyChangedAction = null;
        public LayoutBase()
        {
            PropertyChanged += Border_PropertyChanged;
        }

        /// <summary>
        /// Only the four geometry names trigger the callback; notifications for any other property,
        /// including a subclass's, are ignored, and a null callback is skipped.
        /// </summary>
        private void Border_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var listPropertyChange = e.PropertyName;
            switch (listPropertyChange)
            {
                case (nameof(X)):
                case (nameof(Y)):
                case (nameof(Height)):
                case (nameof(Width)):
                    // The callback receives no arguments, so a listener must reread X, Y, Width
                    // and Height to learn the new geometry.
                    PropertyChangedAction?.Invoke();
                    break;
            }
        }

        private int _x;
        /// <summary>
        /// 左边与布局左边框的距离
        /// </summary>
        [JsonProperty("x")]
        public int X
        {
            set
            { SetProperty(ref _x, value); }
            get { return this._x; }
        }

        private int _y;
        /// <summary>
        /// 上边与布局的上边框的距离
        /// </summary>
        [JsonProperty("y")]
        public int Y
        {
            set
            { SetProperty(ref _y, value); }
            get { return this._y; }
        }

        private int _width;
        /// <summary>
        /// 区块的宽度
        /// </summary>
        [JsonProperty("width")]
        public int Width
        {
            set
            { SetProperty(ref _width, value); }
            get { return this._width; }
        }

        private int _height;
        /// <summary>
        /// 区块的高度
        /// </summary>
        [JsonProperty("height")]
        public int Height
        {
            set
            { SetProperty(ref _height, value); }
            get { return this._height; }
        }
    }
}
