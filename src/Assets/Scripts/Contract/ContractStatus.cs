namespace Game.Contract
{
    /// <summary> NEW is a contract on offer (it expires at OfferedUntil unless its trial is run). </summary>
    public enum ContractStatus
    {
        /// <summary>
        /// Members take values 0 upward in declaration order.
        /// </summary>
        NEW,
        TRIAL,
        ACCEPTED,
        ACTIVE,
        FULFILLED,
        EXPIRED,
        REJECTED
    }
}
