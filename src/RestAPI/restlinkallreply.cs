/*
 * Same link-reply shape as RestLinkV0, but the integer field is named basetov_id; the reply's list
 * starts empty.
 */
using System;
using System.Collections.Generic;

namespace ObteVia.RestAPI
{
	public class RestLink
	{
		public string id;
		public int basetov_id;
		public RestLink()
		{
			id = String.Empty;
			basetov_id = 0;
		}

		public RestLink(string i, int bt)
		{
			id = i;
			basetov_id = bt;
		}
	}


	public class RestLinkAllReply
	{
		public List<RestLink> links = new List<RestLink>();
	}
}
