// Camera for profile photos (UserDialog, Profile): a live <video> feed and a JPEG snapshot of it.
export async function startCamera(videoId) {
    const video = document.getElementById(videoId);
    if (!video) return;
    video.srcObject = await navigator.mediaDevices.getUserMedia({ video: true });
    await video.play().catch(() => { });
}

export function stopCamera(videoId) {
    const video = document.getElementById(videoId);
    if (!video || !video.srcObject) return;
    video.srcObject.getTracks().forEach(track => track.stop());
    video.srcObject = null;
}

// The current frame as a data URL ("data:image/jpeg;base64,..."), or null while no frame is available.
export function takeSnapshot(videoId) {
    const video = document.getElementById(videoId);
    if (!video || !video.videoWidth) return null;
    const canvas = document.createElement("canvas");
    canvas.width = video.videoWidth;
    canvas.height = video.videoHeight;
    canvas.getContext("2d").drawImage(video, 0, 0, canvas.width, canvas.height);
    return canvas.toDataURL("image/jpeg", 0.85);
}
