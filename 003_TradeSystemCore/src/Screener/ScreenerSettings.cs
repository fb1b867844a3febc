/*
 * Mutable settings objects for a screener: window-wide values plus a list of per-tab settings,
 * where ActiveTabIndex selects the current tab. Every property has a public setter, and most
 * collections default to empty instances so they are not null. ActiveTabIndex is not checked
 * against Tabs; the default 0 with an empty list points at no tab.
 */
using System.Collections.Generic;

namespace TradeSystem.Core.Screener
{
    /// <summary>
    /// 스크리너 설정 데이터
    /// </summary>
    public sealed class ScreenerSettings
    {
        /// <summary>저장된 탭 목록.</summary>
        public List<ScreenerTabSettings> Tabs { get; set; } = new();

        /// <summary>활성 탭 인덱스.</summary>
        public int ActiveTabIndex { get; set; }

        public Dictionary<string, double> ColumnWidths { get; set; } = new();
        public Dictionary<string, bool> ColumnVisibility { get; set; } = new();
        public List<string> ColumnOrder { get; set; } = new();
        /// <summary>
        /// The null! initializer only quiets the nullable warning, so the value is actually null
        /// until it is assigned.
        /// </summary>
        public string LinkedWindowTitle { get; set; } = null!;
        public string SelectedQuoteCurrency { get; set; } = Core.Common.QuoteCurrency.USDT;
        
        // 거래소별 선택된 마켓
        public Dictionary<string, List<int>> ExchangeMarkets { get; set; } = new();
        
        // 즐겨찾기
        public Dictionary<string, int> Favorites { get; set; } = new();
        
        // 활성화된 채널
        public int  ActiveChannel { get; set; }
        
        public int OpenMode { get; set; }
        
        public Dictionary<string, string> FilterTexts { get; set; } = new();
        
        // 필터 시간봉
        public int FilterTimeFrame { get; set; } = 0;
        
        public Dictionary<string, int> FilterTimeFrames { get; set; } = new();
        
        // 마지막 정렬
        public int? SortField { get; set; } = null;
        
        public bool SortDescending { get; set; } = false;
    }

    public sealed class ScreenerTabSettings
    {
        public string Name { get; set; } = Core.Common.QuoteCurrency.USDT;
        
        /// <summary>
        /// Unlike the window-level dictionary, this has no default and stays null until assigned,
        /// so readers must check for null.
        /// </summary>
        public Dictionary<string, List<int>>? ExchangeMarkets { get; set; }
        public Dictionary<string, string> FilterTexts { get; set; } = new();
        public Dictionary<string, int> FilterTimeFrames { get; set; } = new();
        public int? SortField { get; set; }
        public bool SortDescending { get; set; } = false;
        public string SearchText { get; set; } = Core.Common.QuoteCurrency.USDT;
        
        public int ActiveChannel { get; set; }
        public string SelectedQuoteCurrency { get; set; } = Core.Common.QuoteCurrency.USDT;
        
        // 컬럼 설정
        public Dictionary<string, bool> ColumnVisibility { get; set; } = new();
        public Dictionary<string, double> ColumnWidths { get; set; } = new();
        public List<string> ColumnOrder { get; set; } = new();
    }
}
