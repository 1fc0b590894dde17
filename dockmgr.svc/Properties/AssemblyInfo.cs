using System.Runtime.CompilerServices;

// The service's tests reach its internal classes (Provisioning, UtilHelper).
[assembly: InternalsVisibleTo("Service.Tests")]
