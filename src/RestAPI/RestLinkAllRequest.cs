/*
 * Request carrying a source string and a list of RestTovar items, both created empty.
 */
using System;
using System.Collections.Generic;

namespace ObteVia.RestAPI
{
	public class RestLinkAllRequest
	{
		public string source = String.Empty;
		public List<RestTovar> tovars = new List<RestTovar>();
	}
}
