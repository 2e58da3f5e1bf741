/*
 * A value type that pairs an integer Id with a Name string, plus the constant SectionMaxlen of
 * 199.
 */
namespace TorleTor
{
    public struct SectionRecord
    {
        public const int SectionMaxlen = 199;
          

        public int Id { get; set; }
        public string Name { get; set; } 
    }

   
}
