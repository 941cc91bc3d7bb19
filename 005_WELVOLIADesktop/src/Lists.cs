using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WELVOLIA.Desktop;

/// <summary>Ekranın bir kez kurup değiştirmeden bağladığı liste.</summary>
public sealed class FixedList<T>(IList<T> items) : ReadOnlyCollection<T>(items);

/// <summary>Klinik ekranının satır listeleri (açık muayeneler, bekleyenler, yaklaşan aşılar).</summary>
public sealed class ClinicBindingList<T>(IEnumerable<T> items) : BindingList<T>(items.ToList());
