using DentalConfig;
using DentalHelperLib;
using DentalNesting.DentalCAMReaders.Importer;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows;

#pragma warning disable 1591
namespace DentalNesting.DentalCAMReaders.CAMReaderHDPP
{
  public class Creator
  {
    public string system;
    public string version;
  }

  /// <summary>
  /// The type attribute holds the margin kind code listed below; each point is a raw string, parsed
  /// later.
  /// </summary>
  public class Margin
  {
    // Art des Randes:
    // bh    = Buccal-Hill - Freiform
    // bl    = Border-Lingual (Artic-exo/contour/gum) - Freiform
    // pbh   = Buccal-Hill - Polylinie
    // pbl   = Border-Lingual (Artic-exo/contour/gum) - Polylinie
    // pih   = Inner-Hill - Polylinie
    // pil   = Inner-Liner - Polylinie
    // poh   = Outer-Hill - Polylinie
    // pol   = Outer-Liner - Polylinie
    // unused:
    // polll = Longitudinal Line - Polylinie
    // pel   = Preparation-Line - Polylinie
    // polds = OuterLinerDisk Star - Polylinie
    [XmlAttribute ("type")]
    public string type;
    public string direction;
    [XmlArray ("points")]
    [XmlArrayItem ("p")]
    public List<string> pointstrings = new List<string>();
  }

  /// <summary>
  /// The type attribute holds the element kind code listed below; the margins are the repeated
  /// "margin" elements.
  /// </summary>
  public class Restauration
  {
    // Art des Elementes:
    // com = Komposit-Moderationen
    // cop = Copinggeometrie - Attribute: Randwinkel
    // cor = Inscription, Abutperforation, CAD-Box
    // cro = Kroneninnenseite - Attribute: Randwinkel
    // dpm = Inhalt DPM-Datei
    //     - Material-Name
    // ga0 = gum Randversatz
    // ga1 = gum Randversatz
    // ga2 = gum Randversatz
    // con = Konnektor der Konstruktion
    [XmlAttribute ("type")]
    public string RestaurationType;
    public string direction;
    public string secondarydirection;
    [XmlElement ("margin")]
    public List<Margin> margins = new List<Margin>();
  }

  /// <summary>
  /// The element text is the blank name; fixedpos and map are read as optional attributes.
  /// </summary>
  public class BlankType
  {
    [XmlAttribute]
    public string fixedpos;
    [XmlAttribute]
    public string map;
    [XmlText]
    public string Blank;
  }

  public class PartData
  {
    public BlankType blanktype;
    public string covertype;
    public string material;
  }

  [welnodor.GenerateXmlSerializerIgnore]
  [XmlRoot ("Part")]
  public class HDDPFilePart
  {
    public Creator creator;
    public Restauration restauration;
    public PartData partdata;
  }
} // namespace HDPP

#pragma warning restore 1591
