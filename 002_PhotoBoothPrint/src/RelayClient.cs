using System.Text.Json.Serialization;
namespace PhotoBooth.Print;
public sealed record RelayEnrollment([property: JsonPropertyName("company_id")] long CompanyId,[property: JsonPropertyName("site_id")] long SiteId,[property: JsonPropertyName("device_id")] string DeviceId,[property: JsonPropertyName("device_token")] string DeviceToken,[property: JsonPropertyName("endpoint")] string Endpoint)
{
 /// <summary>
 /// The token must be 32–512 characters from '!' to '~', which is printable ASCII without spaces.
 /// </summary>
 public void Validate(){ if(!Uri.TryCreate(Endpoint,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length>0||uri.Fragment.Length>0||uri.Query.Length>0) throw new ArgumentException("Relay endpoint must be HTTPS without credentials, query or fragment"); if(CompanyId<1||SiteId<1||!RelayValidation.IsIdentifier(DeviceId))throw new ArgumentException("Invalid relay enrollment scope"); if(string.IsNullOrEmpty(DeviceToken)||DeviceToken.Length is<32 or>512||DeviceToken.Any(c=>c is<'!'or>'~'))throw new ArgumentException("Invalid relay device credential"); }
 /// <summary>
 /// This replaces the record's generated ToString, which would print DeviceToken.
 /// </summary>
 public override string ToString()=>"Relay enrollment for device "+DeviceId+" (credential hidden)";
}
public sealed record RelayEnvelope([property: JsonPropertyName("job_id")] string JobId,[property: JsonPropertyName("idempotency_key")] string IdempotencyKey,[property: JsonPropertyName("company_id")] long CompanyId,[property: JsonPropertyName("site_id")] long SiteId,[property: JsonPropertyName("device_id")] string DeviceId,[property: JsonPropertyName("config_name")] string ConfigName,[property: JsonPropertyName("output_spec")] string OutputSpec,[property: JsonPropertyName("width")] int Width,[property: JsonPropertyName("height")] int Height,[property: JsonPropertyName("label")] string Label,[property: JsonPropertyName("image_sha256")] string ImageSha256,[property: JsonPropertyName("image_length")] int ImageLength,[property: JsonPropertyName("image_mime")] string ImageMime)
{
 /// <summary>
 /// Company, site and device must all match the pairing. DeviceId is compared ordinally.
 /// </summary>
 public void Validate(RelayEnrollment enrollment){ if(CompanyId!=enrollment.CompanyId||SiteId!=enrollment.SiteId||DeviceId!=enrollment.DeviceId)throw new InvalidDataException("Relay job scope differs from this paired device");
 // The size and pixel limits match Enqueue: 31457280 bytes and 40,000,000 pixels. The key allows
 // only ASCII letters, digits and - _ : . characters. The hash must be 64 hex characters, which is
 // a 32-byte SHA-256 digest.
 if(!RelayValidation.IsIdentifier(JobId)||IdempotencyKey is null||IdempotencyKey.Length is<8 or>128||IdempotencyKey.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_'&&c!=':'&&c!='.')||ConfigName is not("Standard"or"Strip")||string.IsNullOrWhiteSpace(OutputSpec)||OutputSpec.Length>128||OutputSpec.Any(char.IsControl)||Width<1||Height<1||(long)Width*Height>40_000_000L||Label is null||Label.Length>200||Label.Any(char.IsControl)||ImageLength is<4 or>31_457_280||ImageMime!="image/jpeg"||ImageSha256 is null||ImageSha256.Length!=64||ImageSha256.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Invalid relay job metadata"); }
}
