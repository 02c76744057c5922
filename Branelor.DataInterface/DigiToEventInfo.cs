/*
 * Holds four integers that are passed around together: an index, an id, and a value before and a
 * value after.
 */
using Branelor.RawDataFileIO;

namespace Branelor.DataInterface
{
  class DigiToEventInfo
  {
    public int index { get; set; }
    public int id { get; set; }
    public int valBefore { get; set; }
    public int valAfter { get; set; }

    public DigiToEventInfo(int index, int id, int valBefore, int valAfter)
    {
      this.index = index;
      this.id = id;
      this.valBefore = valBefore;
      this.valAfter = valAfter;
    }

  }
}
