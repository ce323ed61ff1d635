// Namespaces that files import and use nothing of.
namespace DataCollection.Common { }
namespace SettingsData { }
namespace Vantage_IPC { }
namespace PowerPredictLib.Utils { }
