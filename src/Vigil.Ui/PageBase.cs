using System.Windows.Controls;
using Vigil.Core;

namespace Vigil.Ui;

/// <summary>A page of the app: a title, fed live data, told when it is shown.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    public virtual void Update(LiveData d) { }
    public virtual void Shown() { }
}

/// <summary>A monitor reduced to what the list shows.</summary>
public sealed class MonStats
{
    public long ForTs, At;
    public double Up24 = double.NaN, Up7 = double.NaN, Up30 = double.NaN;
    public List<DayStat> Days = new();
}

/// <summary>One moment of the app as a page sees it.</summary>
public sealed class LiveData
{
    public long Now;
    public long Rev;
    public long OpenIncidents;
    public Snapshot? Snap;
    public bool Checking;
    public long Pulse;
    public bool Online = true;
    public List<Mon> Monitors = new();
    public Dictionary<long, MState> States = new();
    public Dictionary<long, MonStats> Stats = new();
    public List<Maint> Maint = new();
    public List<AlertRow> Sounding = new();
}
