/*
 * A serializable list of CNC strategy descriptors that also carries an IgnoreExistingStrategies
 * XML attribute, true by default.
 */
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DentalNesting
{
    [Serializable()]
    public class MachineSpecificStrategies : List<CNCStrategyDescriptor>
    {
        public MachineSpecificStrategies() { }

        [XmlAttribute]
        public bool IgnoreExistingStrategies = true;
    }
}
