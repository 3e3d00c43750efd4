/*
 * One part of a CAM construction: an id, a part type, the tooth ids it covers and the files
 * holding its geometry.
 */
using System;
using System.Collections.Generic;

namespace DentalNesting.DentalCAMReaders.Importer
{
    public class CAMPart
    {
        public int Id { get; set; }
        public CAMPartType Type { get; set; }
        public List<int> ToothIdList { get; set; }
        public List<CAMFile> CAMFiles { get; set; }

        public override string ToString()
        {
            return "Id: " + Id.ToString() + "; type=" + Type.ToString();
        }
    }
}
