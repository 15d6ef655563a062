/*
 * Defines the read-only settings contract for the GamePlus feature. It covers which overlay items
 * are enabled (FPS counter, current time, timer, video), font and background styling, video size
 * and transparency, and hotkey bindings. Implementations turn these settings into byte arrays
 * through ToGameConfig and through ToCenterConfig, which also takes a viewer count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TorneNia
{
    /// <summary>
    /// Members take the default numbering, from 0 for GamePlusControl up to 5 for TimerSubtract,
    /// stored as uint.
    /// </summary>
    public enum GamePlusHotkey : uint
    {
        GamePlusControl ,
        ConsoleControl,
        VideoControl,
        TimerControl,
        TimerAdd,
        TimerSubtract
    }
    public interface IGamePlusConfig
    {
        bool IsGroupEnabled { get;  }

        bool IsFpsCounterEnabled { get;  }
        bool IsCurrentTimeEnabled { get;  }
        bool IsTimerEnabled { get;  }
        bool IsVideoEnabled { get;  }
        TimeSpan DefaultTimer { get;  }

        DateTime TimerChangedTime { get;  }
        int FontSize { get;  }
        string FontName { get;  }
        Color FontColor { get;  }
        Color BackgroundColor { get;  }
        int BackgroundTransparency { get;  }
        int BackgroundWidth { get;  }
        int BackgroundBorderSize { get;  }
        Color BackgroundBorderColor { get;  }
        byte[] ToGameConfig();

        int VideoWidth { get;  }
        int VideoHeight { get;  }
        int VideoTransparency { get;  }

        /// <summary>
        /// Each hotkey action maps to a set of int values, so one action can have several bindings.
        /// </summary>
        IReadOnlyDictionary<GamePlusHotkey, ISet<int>> Hotkeys { get;  }
        byte[] ToCenterConfig(uint viewerCount);
    }
}
