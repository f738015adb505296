/*
 * Reply listing links, each pairing a string id with an integer basetov; the parameterless
 * constructor yields an empty id and zero.
 */
using System;
using System.Collections.Generic;

namespace ObteVia.RestAPI
{
	public class RestLinkV0
	{
		public string id;
		public int basetov;
		public RestLinkV0()
		{
			id = String.Empty;
			basetov = 0;
		}

		public RestLinkV0(string i, int bt)
		{
			id = i;
			basetov = bt;
		}
	}


	public class RestLinkAllReplyV0
	{
		public List<RestLinkV0> links = new List<RestLinkV0>();
	}
}
