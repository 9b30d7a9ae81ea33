namespace eZajednica.Forms
{
    public enum BuildingRemovalMode
    {
        None = 0,
        Deactivate = 1,
        DeletePermanently = 2
    }
}
