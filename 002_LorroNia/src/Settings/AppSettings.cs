namespace LorroNia.Settings;
