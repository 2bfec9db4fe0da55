using System;
using System.Reflection;

namespace Dalveto.Desktop.Core;

/// <summary>Параметры обновления: идентификатор, адреса и ключ проверки подписи.</summary>
public static class UpdatePolicy
{
    public const string AppId = "MivaVan.DALVETO";
    public const string Website = "https://updates.vendor.example/";
    public const string PublicKey = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA0jicVBHqrXac6cfEAVMI
xip2iGBBcesXUYLHacJYdMbGx/UDobW+rVhyuxSKrol/HAnKwCkIY48PUeKzwIXi
c5wD/GuVHRvBntdQOBuWsJLFRLHkvnHLrpX/17UPHBirigLwkAmlmwYtJ6n+Hb1C
Z+I9b/y7juL6LU2o579WgCFj8NFWpvsn+Sa0wxBrOVodrV3MOBUFWr/P5gXRNjRV
m5IqhgjiSM+k82mtW6Mm4iNVOCRZhWwRZnv3knGVj/iMAPah+mvt8HWSglgPWJfT
bDbsKp4A8iOR7c3hHULC2V/nt8D4WIcKABRYS7wYuC5/FlTMTgX/sKToSlixC9J3
eZFR5CPgPWpqpJ/8I3kaxOygZ/xpEIy2UGwuYY+mcWlniP/Sjlf1ajWWs4U1Y9Wm
ziCCnsjjGlu3OUxiEffZtWZCv0rUC+LINICdGOW3U6AhFIU2HABveHXcH9kSvqgO
NsCu0ufzz3JVcnUBjlQPUu+dDKHaI1eO9FSmEYGTXpC7AgMBAAE=
-----END PUBLIC KEY-----
""";

    /// <summary>Версия клиента из атрибутов его же сборки.</summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                              .Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>Источники пакетов по порядку: основной и его зеркало.</summary>
    public static readonly Uri[] PackageOrigins =
    [
        new Uri("https://packages.vendor.example/"),
        new Uri("https://mirror.cdn.example/"),
    ];

    /// <summary>Источники списка по порядку: основной адрес и резервный.</summary>
    public static readonly Uri[] Origins =
    [
        new Uri("https://updates.vendor.example/"),
        new Uri("https://tg.vendor.example/dalveto-updates/"),
    ];
}
