/*
 * A serializable record of a title block's handle, table fingerprint, block definition name and
 * insertion date.
 */
using System;
using System.Reflection.Metadata.Ecma335;
using System.Security.Principal;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class TitleBlockInfo
    {



        public TitleBlockInfo()
        {
        }

        public string TitleBlockHandle { get; set; }
        public string TableFingerprint { get; set; }
        public DateTime InsertionDate { get; set; }
        public string BlockDefinitionName { get; set; }
    }
}
