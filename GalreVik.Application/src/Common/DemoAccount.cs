namespace GalreVik.Application.Common;

/// <summary>حساب تجريبي وبيانات دخوله.</summary>
public sealed record DemoAccount(string Username, string Password, string Pin, string RoleEn, string RoleAr);
