namespace SOLVEREN
{
    enum AccountType
    {
        /// <summary>
        /// Zero is the default value of an unset field and means no valid type.
        /// </summary>
        Undefined =    0x0000,     // Defoult and invalid value of this type
        AdUser =       0x0001,
        NotAdUser =    0x0002,
        Group =        0x0003,
    }
}
