namespace CYRIVIA.Infrastructure.Services;

/// <summary>Google Cloud Translation API anahtarının kaynağı.</summary>
public enum GoogleAnahtarKaynagi { Yok, Veritabani, Yapilandirma, OrtamDegiskeni }
