/*
 * Logs in with the first two arguments, prints the result, then checks the local evidence.
 */
using System;
using DotASellAuth;

var auth = new HttpAuth();
var result = auth.CheckAuth(args[0], args[1], true);
Console.WriteLine($"{result.IsSuccess} {result.ErorrStatu} {result.ErorrMsg} {result.token}");
Console.WriteLine(auth.CheckLocalAuthFile());
