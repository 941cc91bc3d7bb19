// Project-wide imports the endpoint files rely on (DriveEndpoints.cs among them).
global using WELVOLIA.Infrastructure;
global using static WELVOLIA.Api.AuthExtensions;
