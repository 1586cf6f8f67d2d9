using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CommunicationSimulator.Tests")]
