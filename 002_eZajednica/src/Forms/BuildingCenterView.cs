// SKELETON - to be replaced (issue 4)
namespace eZajednica.Forms;
public sealed class BuildingCenterView : UserControl { public BuildingCenterView() { } public BuildingCenterView(long buildingId) { } public BuildingCenterView(long? buildingId, string entity, long entityId) { } }
public sealed class UnitsView : UserControl { }
