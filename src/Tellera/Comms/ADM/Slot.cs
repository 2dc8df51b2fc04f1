namespace Tellera.Comms.ADM {
    /// <summary>
    /// The 32 slots of a configuration; SerialADM.Download reads each slot's file under the
    /// first three letters of its name.
    /// </summary>
    public enum Slot {
        S00, S01, S02, S03, S04, S05, S06, S07, S08, S09, S10, S11, S12, S13, S14, S15,
        S16, S17, S18, S19, S20, S21, S22, S23, S24, S25, S26, S27, S28, S29, S30, S31
    }
}
