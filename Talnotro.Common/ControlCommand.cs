/*
 * Presentation commands sent as single-byte codes for movie and playlist playback, volumes,
 * conference viewing, screen and photo previews, captions, enabling photo or printer, echo
 * cancellation and information display.
 */
namespace Talnotro.Common
{
	public enum ControlCommand : byte
	{
		PlayFile = 1,
		MovieFinished = 2,
		PauseMovie = 3,
		ResumeMovie = 4,
		SetMoviePosition = 5,
		SetMovieVolume = 6,
		SetConferenceVolume = 7,
		StartPlaylist = 8,
		ViewConference = 9,
		StartConference = 10,
		EndConference = 11,
		StartScreenPreview = 12,
		EndScreenPreview = 13,
		StartPhotoPreview = 14,
		EndPhotoPreview = 15,
		SendPhotoSnapshot = 16,
		ResumePhotoPreview = 17,
		SetCaption = 18,
		EnablePhoto = 19,
		EnablePrinter = 20,
		SetEchoCancellation = 21,
		ShowInformation = 22,
	}
}
