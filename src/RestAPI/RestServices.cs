/*
 * Plain data carriers for REST replies. RestResult wraps a payload with an error code defaulting
 * to "SUCCESS" and an empty description. RestTovar holds four strings that the parameterless
 * constructor sets to empty.
 */
using System;
using System.Collections.Concurrent;

namespace ObteVia.RestAPI
{
    public class RestResult<T>
    {
        public T data;
        public string error = "SUCCESS";
        public string description = string.Empty;
    }

    public class RestTovar
    {
        public String id, katalog, izg, ean;
        public RestTovar()
          {
          id = string.Empty;
          katalog = string.Empty;
          izg = string.Empty;
          ean = string.Empty;
          }

        public RestTovar(String i, String nm, String iz, String en)
          {
          id = i;
          katalog = nm;
          izg = iz;
          ean = en;
          }
     
    }
}
