namespace ExternalServices.Model.Types
{
    /// <summary>
    /// Every member has an explicit value, so reordering or adding members does not change the
    /// integer of an existing one.
    /// </summary>
    public enum BackEndOpType
    {
        /// <summary>
        /// Normal
        /// </summary>
        Normal = 0,
        /// <summary>
        /// SelfUnlock
        /// </summary>
        SelfUnlock = 1,
        /// <summary>
        /// RaUnlock
        /// </summary>
        RaUnlock = 2,
        /// <summary>
        /// ChangePin
        /// </summary>
        ChangePin = 3,
        /// <summary>
        /// IssuanceCard
        /// </summary>
        IssuanceCard = 4,
        /// <summary>
        /// CancelCard
        /// </summary>
        CancelCard = 5
    }     
}
