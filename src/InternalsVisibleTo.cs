using System.Runtime.CompilerServices;

// Necessary to run tests on the internal methods in the API project.
[assembly: InternalsVisibleTo("GALREVAN.SLibrary.Api.IntegrationTests")]
