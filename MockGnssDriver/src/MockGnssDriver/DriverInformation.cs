/*
 * Supplies fixed identity and licensing values for the driver.
 */
using System;
using Brimeto.Ssi;
namespace MockGnssDriver
{
    internal class DriverInformation : IDriverInformation
    {
        #region properties
        /// <summary>
        /// The Guid is parsed from a literal on every read, so each read returns an equal value.
        /// </summary>
        public Guid UniqueId => new Guid("12326F74-615E-444f-B900-ACCBE3F4EF98");
        public string DisplayName => "Brimeto Mock Gnss";
        public string Version => "2020.2.14.20939";
        public string Copyright => "Copyright (c) 2020, Brimeto Inc.";
        public string LicenseName => "BrimetoMockGnss";
        #endregion
    }
}
