// Stand-in for the desktop UI's tab service (ITabService): the desktop UI is not part of this repository.
// An in-memory list of tab groups, each holding its tabs; no window is shown.
using TradeSystem.Abstractions.Navigation;
using TradeSystem.Core.Common;

namespace DesktopUi;

/// <summary>In-memory tab groups and tabs. Tabs lists the tabs of the active group.</summary>
public sealed class InMemoryTabService : ITabService
{
    private readonly object _sync = new();
    private readonly List<Group> _groups = new();
    private Group? _activeGroup;
    private InMemoryTabItem? _activeTab;

    public event EventHandler<ITabItem>? TabOpened;
    public event EventHandler<ITabItem>? TabClosed;
    public event EventHandler<ITabItem>? ActiveTabChanged;
    public event EventHandler<ITabItem>? InstrumentAssigned;
    public event EventHandler<ITab>? TabGroupSwitched;

    public IReadOnlyList<ITabItem> Tabs
    {
        get { lock (_sync) return _activeGroup?.Items.ToList() ?? new List<InMemoryTabItem>(); }
    }

    public ITabItem? ActiveTab
    {
        get { lock (_sync) return _activeTab; }
    }

    public IReadOnlyList<ITab> TabGroups
    {
        get { lock (_sync) return _groups.ToList(); }
    }

    /// <summary>A group named "Main" is created when none exists yet.</summary>
    public ITab ActiveTabGroup
    {
        get { lock (_sync) return EnsureActiveGroup(); }
    }

    public string CreateEmptyTab() => CreateTabWithId(Guid.NewGuid().ToString("N"));

    public string CreateTabWithId(string tabId)
    {
        var tab = new InMemoryTabItem(tabId);
        lock (_sync)
        {
            EnsureActiveGroup().Items.Add(tab);
        }
        TabOpened?.Invoke(this, tab);
        return tabId;
    }

    public void AssignInstrument(string tabId, Instrument instrument) => Assign(tabId, instrument, TabContentType.OrderBook);

    public void AssignChart(string tabId, Instrument instrument) => Assign(tabId, instrument, TabContentType.Chart);

    public void CloseTab(string tabId)
    {
        InMemoryTabItem? tab;
        lock (_sync)
        {
            tab = Find(tabId);
            if (tab == null) return;
            foreach (var group in _groups) group.Items.Remove(tab);
            if (ReferenceEquals(_activeTab, tab)) _activeTab = null;
        }
        TabClosed?.Invoke(this, tab);
    }

    public void SelectTab(string tabId)
    {
        InMemoryTabItem? tab;
        lock (_sync)
        {
            tab = Find(tabId);
            if (tab == null) return;
            if (_activeTab != null) _activeTab.IsSelected = false;
            tab.IsSelected = true;
            _activeTab = tab;
        }
        ActiveTabChanged?.Invoke(this, tab);
    }

    public ITabItem? FindTabByContentId(string contentId)
    {
        lock (_sync) return Find(contentId);
    }

    public IReadOnlyList<ITabItem> GetAllInstrumentTabs()
    {
        lock (_sync) return _groups.SelectMany(g => g.Items).Where(t => t.HasInstrument).ToList();
    }

    public string CreateTabGroup(string name) => CreateTabGroupWithId(Guid.NewGuid().ToString("N"), name);

    public string CreateTabGroupWithId(string tabGroupId, string name)
    {
        lock (_sync)
        {
            _groups.Add(new Group(tabGroupId, name));
        }
        return tabGroupId;
    }

    public void SwitchToTabGroup(string tabGroupId)
    {
        Group? group;
        lock (_sync)
        {
            group = _groups.FirstOrDefault(g => g.Id == tabGroupId);
            if (group == null) return;
            if (_activeGroup != null) _activeGroup.IsActive = false;
            group.IsActive = true;
            _activeGroup = group;
        }
        TabGroupSwitched?.Invoke(this, group);
    }

    public void CloseTabGroup(string tabGroupId)
    {
        lock (_sync)
        {
            var group = _groups.FirstOrDefault(g => g.Id == tabGroupId);
            if (group == null) return;
            _groups.Remove(group);
            if (ReferenceEquals(_activeGroup, group)) _activeGroup = _groups.FirstOrDefault();
        }
    }

    public void RenameTabGroup(string tabGroupId, string newName)
    {
        lock (_sync)
        {
            var group = _groups.FirstOrDefault(g => g.Id == tabGroupId);
            if (group != null) group.Name = newName;
        }
    }

    private void Assign(string tabId, Instrument instrument, TabContentType contentType)
    {
        InMemoryTabItem? tab;
        lock (_sync)
        {
            tab = Find(tabId);
            if (tab == null) return;
            tab.Instrument = instrument;
            tab.ContentType = contentType;
        }
        InstrumentAssigned?.Invoke(this, tab);
    }

    private InMemoryTabItem? Find(string id) => _groups.SelectMany(g => g.Items).FirstOrDefault(t => t.Id == id);

    private Group EnsureActiveGroup()
    {
        if (_activeGroup == null)
        {
            _activeGroup = _groups.FirstOrDefault() ?? new Group(Guid.NewGuid().ToString("N"), "Main");
            if (!_groups.Contains(_activeGroup)) _groups.Add(_activeGroup);
            _activeGroup.IsActive = true;
        }
        return _activeGroup;
    }

    private sealed class Group(string id, string name) : ITab
    {
        public string Id { get; } = id;
        public string Name { get; set; } = name;
        public bool IsActive { get; set; }
        public List<InMemoryTabItem> Items { get; } = new();
        public IReadOnlyList<ITabItem> Panels => Items.ToList();
    }
}
