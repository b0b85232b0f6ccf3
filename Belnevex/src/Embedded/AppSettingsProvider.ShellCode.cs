using System;

namespace Embedded
{
   /// <summary>
   /// The constructor accepts a string and does nothing with it. The attribute only carries the
   /// value as metadata.
   /// </summary>
   internal class AssemblyInfoAttribute : Attribute
   {
      public AssemblyInfoAttribute(string str)
      {
      }
   }
}
