namespace RDPConnManager.UI
{
    /// <summary>How the master-password dialog presents its fields: create a new password, unlock with the current one, or change it.</summary>
    public enum MasterPasswordMode { Create, Unlock, Change }
}
