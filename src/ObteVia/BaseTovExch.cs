/*
 * Holds one catalogue record whose fields are set once by the constructor and are read-only
 * afterwards. Boolean flags are stored as the integers 1 or 0, and the modify timestamp becomes a
 * "dd.MM.yy" string with a two-digit year and no time. The eans list is kept only when a non-null
 * list is passed, so it may be null. The parameterless constructor leaves every field at its
 * default: null strings, zero integers and null eans.
 */
using System;
using System.Collections.Generic;

namespace ObteVia
{
   public sealed class BaseTovExch
   {
      public readonly int tov_id;
      public readonly int kat_id;
      public readonly string kat;
      public readonly int izg_id;
      public readonly string izg;
      public readonly int mnn_id;
      public readonly string mnn;
      public readonly int gr_id;
      public readonly string gr;
      public readonly int gvls;
	   public readonly int pku;
	   public readonly int pku3m;
      public readonly int assort;
      public readonly String modify;
      public readonly List<ulong> eans;

      public BaseTovExch() { }

      public BaseTovExch(int basetov_id, int basekat_id, string basekat, int baseizg_id, string baseizg, int basemnn_id, string basemnn, int basegr_id, string basegr, bool gvls, bool pku, bool pku3m, bool assort, DateTime modify, List<ulong> eans = null)
      {
         this.tov_id = basetov_id;
         this.kat_id = basekat_id;
         this.kat = basekat;
         this.izg_id = baseizg_id;
         this.izg = baseizg;
         this.mnn_id = basemnn_id;
         this.mnn = basemnn;
         this.gr_id = basegr_id;
         this.gr = basegr;
         this.gvls = gvls ? 1 : 0;
         this.pku = pku ? 1 : 0;
         this.pku3m = pku3m ? 1 : 0;
         this.assort = assort ? 1 : 0;
         this.modify = modify.ToString("dd.MM.yy");
			if (eans != null) this.eans = eans;
      }
   }
}
