// Stand-in for the application server: serves net.tcp://localhost:PORT/KBiResubWCF until stopped.
using System;
using System.Threading;
using KBiResubServer;

var servidor = new ServidorKBiResub(int.Parse(args[0]));
Console.WriteLine("Servidor de aplicación en net.tcp://localhost:" + servidor.Puerto + "/KBiResubWCF");
Thread.Sleep(Timeout.Infinite);
