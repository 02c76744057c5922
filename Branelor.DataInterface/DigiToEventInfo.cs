using Branelor.RawDataFileIO;

namespace Branelor.DataInterface
{
  class DigiToEventInfo
  {
    public int index { get; set; }
    public int id { get; set; }
    public int valBefore { get; set; }
    public int valAfter { get; set; }

    public DigiToEventInfo(int k, int l, int m, int n)
    {
      this.index = k;
      this.id = l;
      this.valBefore = m;
      this.valAfter = n;
    }

  }
}
